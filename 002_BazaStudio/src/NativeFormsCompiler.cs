/*
 * Compiles a form layout together with its source into an executable by running baza-native.exe in
 * its "форма" mode. It first checks that the compiler, runtime, forms library and forms source all
 * sit in the given directory. The layout is saved to a fresh temp folder, the compiler writes the
 * executable there, and the bytes are returned. A non-zero exit is turned into a
 * CompilationException.
 */
using System.Diagnostics;
using System.Text;

namespace Baza.Studio;

internal sealed class NativeFormsCompiler(string directory)
{
    private readonly string directory = directory;

    public byte[] Compile(string source, FortForm form)
    {
        string executable = RequiredFile("baza-native.exe");
        string runtime = RequiredFile("ядро-win64.бз");
        string forms = RequiredFile("fort_forms.dll");
        // Only the presence of формы.ф is checked; its path is not passed to the compiler.
        RequiredFile("формы.ф");

        DirectoryInfo work = Directory.CreateTempSubdirectory("fort-form-compile-");
        string project = Path.Combine(work.FullName, "макет.форма");
        string output = Path.Combine(work.FullName, "форма.exe");
        string formLibrary = Path.Combine(work.FullName, "fort_forms.dll");
        try
        {
            FortForms.Save(project, form);
            ProcessStartInfo startInfo = new(executable)
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
            };
            startInfo.Environment["BAZA_LANG"] = UiLanguage.Code;
            foreach (string argument in new[] { "--диагностика-json", "форма", project, output, runtime, forms, source })
            {
                startInfo.ArgumentList.Add(argument);
            }

            using Process compiler = Process.Start(startInfo.WithArgumentList()) ?? throw new IOException(UiLanguage.Localize("Не удалось запустить нативный компилятор"));
            string diagnostic = compiler.StandardError.ReadToEnd().Trim();
            compiler.WaitForExit();
            if (compiler.ExitCode != 0)
            {
                // Errors are reported against the source's ".события.ф" companion name; a
                // diagnostic whose file matches that full path is shown with the shorter name.
                string displayed = source + ".события.ф";
                throw NativeStudioCompiler.ParseDiagnostic(diagnostic, compiler.ExitCode,
                    Path.GetFullPath(displayed), displayed);
            }

            return File.ReadAllBytes(output);
        }
        finally
        {
            File.Delete(project);
            File.Delete(output);
            File.Delete(formLibrary);
            // Non-recursive delete, so it succeeds only after the three known files above have
            // been removed.
            work.Delete();
        }
    }

    private string RequiredFile(string name)
    {
        string path = Path.Combine(directory, name);
        if (!File.Exists(path))
        {
            throw new IOException(UiLanguage.Localize("Рядом с конструктором отсутствует " + name, name + " is missing from the Form Designer directory."));
        }
        return path;
    }
}
