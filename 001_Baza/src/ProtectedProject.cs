using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Baza;

/// <summary>
/// Защищённый проект (.бпроект): файлы каталога с форт.проект, зашифрованные AES-256-CBC и
/// подписанные HMAC-SHA256 (encrypt-then-MAC). Ключи выводятся PBKDF2-SHA256 из парольной фразы
/// или из 32 случайных байт файла ключа (.бключ).
/// </summary>
public sealed class ProtectedProject : IDisposable
{
    public enum KeyKind : byte { Passphrase, File }

    private static readonly byte[] PackageMagic = Encoding.ASCII.GetBytes("BAZAPRJ1"), KeyMagic = Encoding.ASCII.GetBytes("BAZAKEY1");
    private const int SaltSize = 16, IvSize = 16, MacSize = 32, KeySize = 32, PassphraseRounds = 200_000;
    private const int HeaderSize = 8 + 1 + 4 + SaltSize + IvSize;
    private const string Manifest = "форт.проект";

    private readonly SortedDictionary<string, byte[]> members;

    private ProtectedProject(SortedDictionary<string, byte[]> members) => this.members = members;

    public IReadOnlyList<string> FileNames => members.Keys.ToList();

    public ReadOnlyMemory<byte> ReadMember(string name)
        => members.TryGetValue(name, out var data) ? data : throw new CompilationException($"В защищённом проекте нет файла «{name}»");

    public string GetText(string name) => Encoding.UTF8.GetString(ReadMember(name).ToArray());

    public static void GenerateKey(string path)
    {
        if (File.Exists(path)) throw new CompilationException("Файл ключа уже существует", path);
        var key = new byte[KeySize];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(key);
        // CreateNew never replaces an existing key: a lost key makes its projects unreadable.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        file.Write(KeyMagic, 0, KeyMagic.Length);
        file.Write(key, 0, key.Length);
        Array.Clear(key, 0, key.Length);
    }

    public static byte[] ReadKeyFile(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length != KeyMagic.Length + KeySize || !data.Take(KeyMagic.Length).SequenceEqual(KeyMagic))
            throw new CompilationException("Файл не является ключом защищённого проекта", path);
        var key = data.Skip(KeyMagic.Length).ToArray();
        Array.Clear(data, 0, data.Length);
        return key;
    }

    public static void CheckKeyLocation(string directory, string keyPath)
    {
        var folder = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (Path.GetFullPath(keyPath).StartsWith(folder, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new CompilationException("Файл ключа лежит в папке проекта. Храните его отдельно от проекта", keyPath);
    }

    public static void Create(string directory, string output, byte[] secret, KeyKind kind)
    {
        var root = Path.GetFullPath(directory);
        if (!File.Exists(Path.Combine(root, Manifest)))
            throw new CompilationException("В каталоге проекта нет файла форт.проект", root);
        var outputPath = Path.GetFullPath(output);
        var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            if (!string.Equals(Path.GetFullPath(file), outputPath, StringComparison.Ordinal))
                files.Add(file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, '/').Replace('\\', '/'), File.ReadAllBytes(file));
        using var project = new ProtectedProject(files);
        project.Resave(output, secret, kind);
    }

    public static ProtectedProject Open(string path, byte[] secret, KeyKind kind)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < HeaderSize + MacSize || !data.Take(PackageMagic.Length).SequenceEqual(PackageMagic) || data[8] > (byte)KeyKind.File)
            throw new CompilationException("Файл не является защищённым проектом", path);
        if ((KeyKind)data[8] != kind)
            throw new CompilationException(kind == KeyKind.File ? "Проект защищён парольной фразой, а не файлом ключа" : "Проект защищён файлом ключа, а не парольной фразой", path);
        var (encryption, signing) = DeriveKeys(secret, kind, data, 13);
        try
        {
            byte[] mac;
            using (var hmac = new HMACSHA256(signing)) mac = hmac.ComputeHash(data, 0, data.Length - MacSize);
            // Every byte is compared, so the time taken does not tell how much of the tag matched.
            var difference = 0;
            for (var i = 0; i < MacSize; i++) difference |= mac[i] ^ data[data.Length - MacSize + i];
            if (difference != 0)
                throw new CompilationException("Неверный ключ или защищённый проект изменён", path);
            using var aes = Aes.Create();
            aes.Key = encryption;
            aes.IV = data.Skip(13 + SaltSize).Take(IvSize).ToArray();
            using var decryptor = aes.CreateDecryptor();
            var plain = decryptor.TransformFinalBlock(data, HeaderSize, data.Length - HeaderSize - MacSize);
            try
            {
                using var reader = new BinaryReader(new MemoryStream(plain), Encoding.UTF8);
                var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
                for (var count = reader.ReadInt32(); count > 0; count--)
                    files.Add(reader.ReadString(), reader.ReadBytes(reader.ReadInt32()));
                return new ProtectedProject(files);
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }
        finally
        {
            Array.Clear(encryption, 0, encryption.Length);
            Array.Clear(signing, 0, signing.Length);
        }
    }

    /// <summary>Записывает те же файлы заново под другим ключом.</summary>
    public void Resave(string path, byte[] secret, KeyKind kind)
    {
        var header = new byte[HeaderSize];
        PackageMagic.CopyTo(header, 0);
        header[8] = (byte)kind;
        BitConverter.GetBytes(kind == KeyKind.File ? 1 : PassphraseRounds).CopyTo(header, 9);
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(header, 13, SaltSize + IvSize);
        var (encryption, signing) = DeriveKeys(secret, kind, header, 13);
        var plain = new MemoryStream();
        try
        {
            using (var writer = new BinaryWriter(plain, Encoding.UTF8, true))
            {
                writer.Write(members.Count);
                foreach (var member in members)
                {
                    writer.Write(member.Key);
                    writer.Write(member.Value.Length);
                    writer.Write(member.Value);
                }
            }
            using var aes = Aes.Create();
            aes.Key = encryption;
            aes.IV = header.Skip(13 + SaltSize).ToArray();
            using var encryptor = aes.CreateEncryptor();
            var body = header.Concat(encryptor.TransformFinalBlock(plain.GetBuffer(), 0, (int)plain.Length)).ToArray();
            using var hmac = new HMACSHA256(signing);
            SourceFiles.WriteArtifact(path, "бпроект", body.Concat(hmac.ComputeHash(body)).ToArray(), true);
        }
        finally
        {
            Array.Clear(plain.GetBuffer(), 0, (int)plain.Length);
            Array.Clear(encryption, 0, encryption.Length);
            Array.Clear(signing, 0, signing.Length);
        }
    }

    /// <summary>Собирает исходники из форт.проект собственным компилятором.</summary>
    public byte[] Build(string target)
    {
        JsonDocument manifest;
        try { manifest = JsonDocument.Parse(GetText(Manifest), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }); }
        catch (JsonException problem) { throw new CompilationException("Некорректный JSON проекта: " + problem.Message, Manifest); }
        using (manifest)
        {
            if (manifest.RootElement.ValueKind != JsonValueKind.Object || !manifest.RootElement.TryGetProperty("исходники", out var list) || list.ValueKind != JsonValueKind.Array)
                throw new CompilationException("В проекте требуется поле «исходники»", Manifest);
            var sources = list.EnumerateArray().Select(item => new Source(Member(item.GetString() ?? ""), GetText(Member(item.GetString() ?? "")))).ToArray();
            return Compiler.Compile(sources, new BuildOptions(target) { ReadFortImport = name => new Source(Member(name), GetText(Member(name))) });
        }
    }

    /// <summary>Распаковывает проект во временный каталог и собирает его командой «проект» нативного компилятора.</summary>
    public void BuildNative(string native, string target, string output, string? language = null)
    {
        var work = Path.Combine(Path.GetTempPath(), "baza-protected-" + Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var member in members)
            {
                var file = Path.Combine(work, Member(member.Key));
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, member.Value);
            }
            var start = new ProcessStartInfo(native) { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = work };
            if (language is not null) start.Environment["BAZA_LANG"] = language;
            foreach (var argument in new[] { "проект", Path.Combine(work, Manifest), target, "--выход", Path.GetFullPath(output) })
                start.ArgumentList.Add(argument);
#if NETFRAMEWORK
            Studio.MonoGaps.WithArgumentList(start); // the Studio under Mono starts with Arguments alone
#endif
            using var process = Process.Start(start) ?? throw new IOException("Не удалось запустить нативный компилятор «Форта».");
            var errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new CompilationException(errors.Trim().Length > 0 ? errors.Trim() : $"Нативный компилятор завершился с кодом {process.ExitCode}");
        }
        finally
        {
            if (Directory.Exists(work)) Directory.Delete(work, true);
        }
    }

    /// <summary>Имя файла проекта: относительный путь внутри проекта, без «..».</summary>
    private static string Member(string name)
    {
        var parts = name.Replace('\\', '/').Split('/').Where(part => part.Length > 0 && part != ".").ToArray();
        if (parts.Length == 0 || parts.Contains("..") || Path.IsPathRooted(name))
            throw new CompilationException($"Недопустимое имя файла проекта «{name}»", Manifest);
        return string.Join("/", parts);
    }

    private static (byte[] Encryption, byte[] Signing) DeriveKeys(byte[] secret, KeyKind kind, byte[] header, int offset)
    {
        var rounds = BitConverter.ToInt32(header, 9);
        if (rounds != (kind == KeyKind.File ? 1 : PassphraseRounds))
            throw new CompilationException("Неподдерживаемые параметры защищённого проекта");
        using var derive = new Rfc2898DeriveBytes(secret, header.Skip(offset).Take(SaltSize).ToArray(), rounds, HashAlgorithmName.SHA256);
        return (derive.GetBytes(KeySize), derive.GetBytes(KeySize));
    }

    public void Dispose()
    {
        foreach (var data in members.Values) Array.Clear(data, 0, data.Length);
        members.Clear();
    }
}
