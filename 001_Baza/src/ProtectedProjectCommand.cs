/*
 * Parses the arguments of the protected-project command, obtains a secret, and hands it to
 * ProtectedProject to create, verify, list, read, build or rekey a project. Run first handles the
 * two-argument "ключ" form. It then splits the arguments into exactly two positional values and
 * single-use options, and checks which options each command allows. The secret comes from a key
 * file, an echo-free console prompt or redirected input, and each secret buffer is zeroed in a
 * finally block.
 */
using System.Security.Cryptography;
using System.Text;

namespace Baza;

/// <summary>Command line interface of password-protected projects.</summary>
internal static class ProtectedProjectCommand
{
    const string Usage = "Использование: baza защита ключ ФАЙЛ | создать КАТАЛОГ -o ПРОЕКТ | проверить ПРОЕКТ | собрать ПРОЕКТ -target ЦЕЛЬ -o РЕЗУЛЬТАТ | сменить-ключ ПРОЕКТ | список ПРОЕКТ | читать ПРОЕКТ --файл ИМЯ. Для ключа из файла укажите --ключ ФАЙЛ";
    /// <summary>Runs protected project command.</summary>
    internal static int Run(string[] args)
    {
        // This form is recognised only with exactly two arguments; with extra arguments "ключ" is
        // treated as a command name and fails validation.
        if (args.Length == 2 && args[0] == "ключ") { ProtectedProject.GenerateKey(args[1]); return 0; }
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        var paths = new List<string>();
        bool piped = false;
        // Arguments without a leading dash are positional. A valued option consumes the next
        // argument and may appear once, since TryAdd fails on a duplicate. A repeated pipe flag,
        // an option with no value, or an unknown dash argument throws the usage text.
        for (int i = 0; i < args.Length; i++)
        {
            string item = args[i];
            if (!item.StartsWith('-')) paths.Add(item);
            else if (item == "--ввод-из-канала" && !piped) piped = true;
            else if ((item == "-o" || item == "-target" || item == "--ключ" || item == "--новый-ключ" || item == "--файл") && ++i != args.Length && options.TryAdd(item, args[i])) { }
            else throw new CompilationException(Usage);
        }
        if (paths.Count != 2) throw new CompilationException(Usage);
        string command = paths[0], path = paths[1];
        string? output = options.GetValueOrDefault("-o"), target = options.GetValueOrDefault("-target"), key = options.GetValueOrDefault("--ключ"), newKey = options.GetValueOrDefault("--новый-ключ"), file = options.GetValueOrDefault("--файл");
        // For example, "собрать" requires -o and a target of win64 or linux64, while only
        // "сменить-ключ" accepts --новый-ключ.
        bool ok = command switch { "создать" => output is not null && target is null && newKey is null, "проверить" or "список" or "читать" => output is null && target is null && newKey is null,
            "собрать" => output is not null && target is "win64" or "linux64" && newKey is null, "сменить-ключ" => output is null && target is null, _ => false };
        // --файл must be present exactly when the command is "читать". Piped input cannot be
        // combined with --ключ or with "сменить-ключ".
        if (!ok || (command == "читать") != (file is not null) || piped && (key is not null || command == "сменить-ключ")) throw new CompilationException(Usage);
        // CheckKeyLocation runs before any secret is read or any project is written.
        if (command == "создать" && key is not null) ProtectedProject.CheckKeyLocation(path, key);
        byte[] secret;
        ProtectedProject.KeyKind kind;
        // Only "создать" asks for the passphrase twice.
        if (!piped) (secret, kind) = ReadSecret(key, CliLanguage.Text("Парольная фраза проекта", "Project passphrase"), command == "создать");
        else { secret = ReadPipedPassphrase(); kind = ProtectedProject.KeyKind.Passphrase; }
        try
        {
            if (command == "создать") { ProtectedProject.Create(path, output!, secret, kind); return 0; }
            using var project = ProtectedProject.Open(path, secret, kind);
            switch (command)
            {
                case "проверить": Console.WriteLine(CliLanguage.Text($"Защищённый проект проверен. Файлов {project.FileNames.Count}", $"Protected project verified. Files: {project.FileNames.Count}")); break;
                // Each member is read in full just to print its byte length, then a tab, then its
                // name.
                case "список": foreach (string name in project.FileNames) Console.WriteLine($"{project.ReadMember(name).Length}\t{name}"); break;
                // The member bytes go to standard output raw, with no text encoding applied.
                case "читать": using (Stream standardOutput = Console.OpenStandardOutput()) standardOutput.Write(project.ReadMember(file!).Span); break;
                case "собрать":
                {
                    string native = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "baza-native.exe" : "baza-native");
                    // The external builder is used when baza-native sits beside the executable or
                    // the process is named baza-защита. Otherwise the project builds in-process
                    // and SourceFiles writes the artifact.
                    bool builder = File.Exists(native) || Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "baza-защита";
                    if (builder) project.BuildNative(native, target!, output!);
                    else SourceFiles.WriteArtifact(output!, target!, project.Build(target!));
                    break;
                }
                default:
                    // With --новый-ключ the new secret comes from that key file; otherwise it is
                    // prompted twice. It is zeroed even if Resave throws.
                    var (newSecret, newKind) = ReadSecret(newKey, CliLanguage.Text("Новая парольная фраза проекта", "New project passphrase"), true);
                    try { project.Resave(path, newSecret, newKind); }
                    finally { CryptographicOperations.ZeroMemory(newSecret); }
                    break;
            }
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
        return 0;
    }
    /// <summary>Reads a passphrase of up to 4096 bytes from redirected standard input.</summary>
    static byte[] ReadPipedPassphrase()
    {
        if (!Console.IsInputRedirected) throw new CompilationException("Для этого режима нужен канал ввода");
        // The extra 4097th byte detects oversize input. ReadAtLeast without end-of-stream throwing
        // stops when the buffer is full or input ends, so a count of 4097 is too long and 0 is
        // empty.
        Span<byte> buffer = stackalloc byte[4097];
        try
        {
            using Stream input = Console.OpenStandardInput();
            int count = input.ReadAtLeast(buffer, buffer.Length, false);
            if (count is < 1 or > 4096) throw new CompilationException("Укажите непустую парольную фразу длиной до 4096 байт UTF-8");
            // The bytes are used verbatim, so a trailing newline from the pipe becomes part of the
            // passphrase.
            return buffer[..count].ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }
    /// <summary>Reads a key file or interactive passphrase.</summary>
    static (byte[] Secret, ProtectedProject.KeyKind Kind) ReadSecret(string? keyPath, string prompt, bool confirm)
    {
        // A key file skips both prompting and confirmation.
        if (keyPath is not null) return (ProtectedProject.ReadKeyFile(keyPath), ProtectedProject.KeyKind.File);
        byte[] first = ReadPassphrase(prompt);
        if (!confirm) return (first, ProtectedProject.KeyKind.Passphrase);
        // If the second read or the comparison fails, the catch zeroes first before rethrowing. On
        // success the caller owns first and must zero it.
        try
        {
            byte[] second = ReadPassphrase(CliLanguage.Text("Повторите парольную фразу", "Confirm passphrase"));
            try
            {
                // FixedTimeEquals also returns false when the lengths differ.
                if (!CryptographicOperations.FixedTimeEquals(first, second)) throw new CompilationException("Парольные фразы различаются");
                return (first, ProtectedProject.KeyKind.Passphrase);
            }
            finally { CryptographicOperations.ZeroMemory(second); }
        }
        catch { CryptographicOperations.ZeroMemory(first); throw; }
    }
    /// <summary>Reads interactive passphrase without echo.</summary>
    static byte[] ReadPassphrase(string prompt)
    {
        if (Console.IsInputRedirected) throw new CompilationException("Для ввода парольной фразы нужен терминал. Для автоматизации укажите --ключ");
        Console.Error.WriteLine(prompt);
        // The limit here is 4096 characters, so the UTF-8 result can exceed the 4096-byte limit
        // used for piped input.
        char[] chars = new char[4096];
        int count = 0;
        try
        {
            while (true)
            {
                ConsoleKeyInfo key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Enter) break;
                if (key.Key == ConsoleKey.Escape) throw new CompilationException("Ввод парольной фразы отменён");
                // Backspace on an empty buffer does nothing; otherwise it clears the removed
                // character.
                if (key.Key == ConsoleKey.Backspace) { if (count != 0) chars[--count] = '\0'; continue; }
                // Control characters such as Tab are ignored rather than stored.
                if (char.IsControl(key.KeyChar)) continue;
                if (count == chars.Length) throw new CompilationException("Парольная фраза слишком длинная");
                chars[count++] = key.KeyChar;
            }
            // The encoder writes no byte order mark and throws on invalid input such as an
            // unpaired surrogate instead of substituting it.
            return new UTF8Encoding(false, true).GetBytes(chars, 0, count);
        }
        finally { Array.Clear(chars); }
    }
}
