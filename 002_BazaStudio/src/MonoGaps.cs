using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Baza.Studio;

/// <summary>
/// Members of newer .NET and Windows Forms that Mono's 4.5 profile lacks and Polyfill does not bring.
/// Mono scales for the screen only, so every control has the screen's DPI; the colour mode and the
/// properties below are kept as set, since Mono's controls do not draw them.
/// </summary>
internal static class MonoGaps
{
    static readonly Lazy<int> ScreenDpi = new(() =>
    {
        using var screen = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(screen.DpiX);
    });
    static readonly ConditionalWeakTable<object, Dictionary<string, object>> Kept = new();
    static SystemColorMode colorMode;

    static T Read<T>(object owner, T fallback, [CallerMemberName] string name = "") =>
        Kept.TryGetValue(owner, out var values) && values.TryGetValue(name, out var value) ? (T)value : fallback;

    static void Keep(object owner, object value, [CallerMemberName] string name = "") => Kept.GetOrCreateValue(owner)[name] = value;

    extension(Control control)
    {
        public int DeviceDpi => ScreenDpi.Value;
        public int LogicalToDeviceUnits(int value) => (int)Math.Round(value * control.DeviceDpi / 96.0);
    }

    extension(Application)
    {
        public static SystemColorMode ColorMode => colorMode;
        public static void SetColorMode(SystemColorMode mode) => colorMode = mode;
    }

    extension(string)
    {
        public static string Create(IFormatProvider provider, FormattableString text) => text.ToString(provider);
    }

    extension(Marshal)
    {
        public static int QueryInterface(IntPtr unknown, in Guid id, out IntPtr result)
        {
            var copy = id;
            return Marshal.QueryInterface(unknown, ref copy, out result);
        }
    }

    extension(ProcessStartInfo info)
    {
        /// <summary>Mono has ArgumentList but starts the program with Arguments alone, split like a POSIX
        /// shell: the list is copied there, each item single-quoted.</summary>
        public ProcessStartInfo WithArgumentList()
        {
            info.Arguments = string.Join(" ", info.ArgumentList.Select(item => "'" + item.Replace("'", "'\\''") + "'"));
            return info;
        }
    }

    extension(TextBox box)
    {
        public string PlaceholderText { get => Read(box, ""); set => Keep(box, value); }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>Mono's folder dialog always shows the description.</summary>
        public bool UseDescriptionForTitle { get => Read(dialog, false); set => Keep(dialog, value); }
    }

    extension(PropertyGrid grid)
    {
        public Color ViewBorderColor { get => Read(grid, SystemColors.ControlDark); set => Keep(grid, value); }
        public Color HelpBorderColor { get => Read(grid, SystemColors.ControlDark); set => Keep(grid, value); }
        public Color CommandsBorderColor { get => Read(grid, SystemColors.ControlDark); set => Keep(grid, value); }
        public Color CategorySplitterColor { get => Read(grid, SystemColors.Control); set => Keep(grid, value); }
        public Color DisabledItemForeColor { get => Read(grid, SystemColors.GrayText); set => Keep(grid, value); }
        public Color SelectedItemWithFocusBackColor { get => Read(grid, SystemColors.Highlight); set => Keep(grid, value); }
        public Color SelectedItemWithFocusForeColor { get => Read(grid, SystemColors.HighlightText); set => Keep(grid, value); }
    }
}

/// <summary>The application colour modes of Windows Forms on .NET 9.</summary>
internal enum SystemColorMode { Classic, System, Dark }

/// <summary>What the Windows Forms project templates of newer .NET generate: visual styles and GDI+ text by default.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
