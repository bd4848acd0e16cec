namespace Baza;

using System.Reflection;
using System.Text;

/// <summary>Переносит папку с одним файлом Python через встроенный сценарий разбора, выполняемый в изолированном CPython.</summary>
static class PythonProjectImport
{
    /// <summary>Запускает встроенный сценарий для файла .py и записывает его вывод как Форт-проект.</summary>
    internal static void Convert(DirectoryInfo project, string target, string? tool)
    {
        // Reparse points are skipped so a link cannot bring in a file from outside the folder;
        // exactly one .py file must remain after that.
        var files = project.GetFiles("*.py", new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint });
        if (files.Length != 1) throw new CompilationException("Первый этап импорта Python принимает папку с одним исполняемым файлом .py.");

        using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("ImportPython.py")!;
        using var reader = new StreamReader(source);
        tool ??= OperatingSystem.IsWindows() ? "py" : "python3";
        // -I ignores PYTHON* environment variables and user site-packages, -S skips importing
        // site, and -X utf8 makes the script's output UTF-8 to match the decoding below.
        var execution = ImportProcess.Run(tool, ["-I", "-S", "-X", "utf8", "-c", reader.ReadToEnd(), files[0].FullName], project.FullName, [], TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        if (execution.ExitCode != 0) throw new CompilationException(Encoding.UTF8.GetString(execution.Errors).TrimEnd());
        SourceProjectImport.WriteProject(project, target, "Python", Encoding.UTF8.GetString(execution.Output), [files[0].Name], []);
    }
}
