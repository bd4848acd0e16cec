using System;
using System.IO;
using System.Text;

namespace Baza;

/// <summary>Чтение исходников и запись текстов и собранных файлов.</summary>
public static class SourceFiles
{
    private static readonly UTF8Encoding Strict = new(false, true);

    public static Source Read(string path)
    {
        try
        {
            var text = Strict.GetString(File.ReadAllBytes(path));
            return new Source(path, text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text);
        }
        catch (DecoderFallbackException)
        {
            throw new CompilationException("Исходник должен быть в кодировке UTF-8", path);
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            throw new CompilationException($"Не удалось прочитать исходник «{path}»", path);
        }
    }

    /// <summary>Файл, подключённый из исходника «Форта» (подключить "путь").</summary>
    public static Source ReadFortImport(string path) => Read(path);

    public static void Save(string path, string text, bool atomic) => Write(path, Strict.GetBytes(text), atomic);

    /// <summary>Исполняемый файл Linux получает право на запуск.</summary>
    public static void WriteArtifact(string path, string target, byte[] bytes, bool atomic = false)
    {
        Write(path, bytes, atomic);
        if (target == "linux64" && !OperatingSystem.IsWindows())
#if NETFRAMEWORK
            // The Studio under Mono: Polyfill's Get/SetUnixFileMode start stat and chmod through ArgumentList, which Mono ignores.
            new Mono.Unix.UnixFileInfo(path).FileAccessPermissions |= Mono.Unix.FileAccessPermissions.UserExecute | Mono.Unix.FileAccessPermissions.GroupExecute | Mono.Unix.FileAccessPermissions.OtherExecute;
#else
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
#endif
    }

    /// <summary>Атомарная запись: во временный файл рядом, затем замена, так что читатель видит старый или новый файл целиком.</summary>
    private static void Write(string path, byte[] bytes, bool atomic)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        if (!atomic)
        {
            File.WriteAllBytes(full, bytes);
            return;
        }
        var temporary = full + "." + Guid.NewGuid().ToString("n") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            if (File.Exists(full)) File.Replace(temporary, full, null);
            else File.Move(temporary, full);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
