using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Baza.Studio.Tests;

/// <summary>
/// A shown StudioForm (with the given native compiler, or none) whose own members the tests call by name. Settings
/// go to a temporary LOCALAPPDATA, set before UiLanguage or StudioTheme first read it.
/// </summary>
sealed class Studio : IDisposable
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public static readonly string Settings = Path.Combine(Path.GetTempPath(), "baza-studio-tests-" + Guid.NewGuid().ToString("N"));
    static Studio() => Environment.SetEnvironmentVariable("LOCALAPPDATA", Settings);

    public readonly StudioForm Form;
    readonly System.Windows.Forms.Timer watch = new() { Interval = 300 };
    readonly List<string> unexpected = [];
    static bool answering;

    public Studio(string? start = null, NativeStudioCompiler? native = null)
    {
        // A dialog that no test answers is closed and reported instead of blocking the run.
        watch.Tick += (_, _) =>
        {
            if (answering || Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal) is not { } dialog) return;
            unexpected.Add(string.Join("\n", Texts(dialog)));
            dialog.DialogResult = DialogResult.Cancel;
        };
        watch.Start();
        Form = new StudioForm(start, native);
        Form.Show();
        Pump();
    }

    public RichTextBox Editor => Get<RichTextBox>("editor");
    public TabControl Tabs => Get<TabControl>("documentTabs");
    public TreeView Tree => Get<TreeView>("projectTree");
    public string[] TabTitles => Tabs.TabPages.Cast<TabPage>().Select(tab => tab.Text).ToArray();

    public T Get<T>(string field) => (T)Member(typeof(StudioForm), field, Form)!;
    public object? Call(string method, params object?[] args) => Invoke(typeof(StudioForm), method, Form, args);

    /// <summary>A field or property of any object, public or not.</summary>
    public static object? Member(Type type, string name, object? target) =>
        type.GetField(name, Any) is { } field ? field.GetValue(target) : type.GetProperty(name, Any)!.GetValue(target);

    public static object? Invoke(Type type, string name, object? target, params object?[] args)
    {
        var method = type.GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
        try { return method.Invoke(target, args); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException!).Throw(); throw; }
    }

    public static void Pump()
    {
        for (var i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>Runs action; the first modal window it opens is answered with result, and its texts are returned.</summary>
    public static string Answering(DialogResult result, Action action)
    {
        var seen = "";
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal) is not { } dialog) return;
            timer.Stop();
            answering = false;
            seen = string.Join("\n", Texts(dialog));
            dialog.DialogResult = result;
        };
        timer.Start();
        answering = true;
        try { action(); }
        finally { answering = false; }
        return seen;
    }

    static IEnumerable<string> Texts(Control control) =>
        new[] { control.Text }.Concat(control.Controls.Cast<Control>().SelectMany(Texts)).Where(text => text.Length > 0);

    public static string Folder(params (string Name, string Text)[] files)
    {
        var folder = Path.Combine(Path.GetTempPath(), "baza-studio-" + Guid.NewGuid().ToString("N"));
        foreach (var (name, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name))!);
            File.WriteAllText(Path.Combine(folder, name), text);
        }
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Disposed without closing, so no unsaved-document question is asked.</summary>
    public void Dispose()
    {
        watch.Dispose();
        Form.Dispose();
        Assert.Empty(unexpected);
    }
}
