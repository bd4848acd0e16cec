/*
 * Reads the python.пакеты map of exact PyPI pins from a project file and checks it against a
 * per-target entry in форт.lock. It then either resolves wheels into the lock (update mode) or
 * installs the locked wheels into a fort-python directory beside the build output. Run checks the
 * arguments and the host, then probes the chosen CPython through Execute. Resolve runs a pip
 * dry-run to build a Profile, Validate checks that Profile, and Install stages packages and
 * runtime files and swaps them into place. Lock files opened with FileShare.None keep concurrent
 * runs for the same project, and installs into the same output directory, from interleaving.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Baza;

internal static class PythonPackages
{
   /// <summary>
   /// Install writes the marker into every environment it creates and refuses to replace an
   /// existing directory without it. The environment variable overrides which CPython executable is
   /// launched.
   /// </summary>
   const string OwnershipMarker = ".fort-python", EnvironmentVariable = "FORT_CPYTHON";
   /// <summary>
   /// Returns 0 on success and reports every failure as a CompilationException. args[2] is either
   /// the output file path or the update flag; in update mode nothing is installed and only the
   /// lock entry is rewritten.
   /// </summary>
   internal static int Run(string[] args)
   {
      if (args.Length != 3) throw new CompilationException("Ожидаются форт.проект, цель и выход или --обновить");
      var projectPath = Path.GetFullPath(args[0]);
      var target = args[1];
      var update = args[2] is "--обновить";
      var project = Path.GetDirectoryName(projectPath)!;
      using var document = ReadJson(projectPath);
      var packages = Required(Required(document.RootElement, "python"), "пакеты");
      if (packages.ValueKind != JsonValueKind.Object) throw new CompilationException("В python.пакеты ожидаются имена и точные версии");
      // Keys are normalized names, so "Foo_Bar" and "foo-bar" collide in TryAdd and are rejected
      // as duplicates. Ordinal sorting makes this map directly comparable with the one stored in
      // the lock.
      var requested = new SortedDictionary<string, string>(StringComparer.Ordinal);
      foreach (var p in packages.EnumerateObject())
      {
         // A non-string value becomes "", which ValidVersion rejects.
         var value = p.Value.ValueKind is JsonValueKind.String ? p.Value.GetString() ?? "" : "";
         if (!ValidName(p.Name) || !ValidVersion(value) || !requested.TryAdd(NormalizeName(p.Name), value)) throw new CompilationException($"Укажите уникальное имя PyPI и точную версию пакета «{p.Name}»");
      }
      if (requested.Count == 0) throw new CompilationException("В python.пакеты укажите хотя бы один пакет");
      var requestedText = String.Join(", ", requested.Select(item => item.Key + " " + item.Value));
      // Only the host OS can be targeted; any other host yields "" and so never equals a requested
      // target.
      var currentTarget = OperatingSystem.IsWindows() ? "win64" : OperatingSystem.IsLinux() ? "linux64" : "";
      if (target != currentTarget || RuntimeInformation.ProcessArchitecture != Architecture.X64) throw new CompilationException($"Пакеты {requestedText} для «{target}» готовятся на этой целевой ОС x64");
      // The version chosen here also selects the default executable and is recorded in the lock
      // entry.
      var pythonVersion = target is "win64" ? "3.12" : "3.11";
      var lockPath = Path.Combine(project, "форт.lock");
      // Opened before the lock is read and held until Run returns, so a second run for the same
      // project cannot open it and fails instead of interleaving reads and writes of форт.lock.
      using var projectLock = new FileStream(Path.Combine(project, ".форт-python.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
      var lockFile = ReadLock(lockPath);
      var current = lockFile.Targets.GetValueOrDefault(target);
      // Without update, an existing entry must match both the Python version and the pins exactly.
      // Sorting the stored map by ordinal key lines its pairs up with requested for SequenceEqual:
      // a lock holding requests 2.31.0 fails against a project asking for 2.32.0.
      if (current is not null && !update && (current.Python != pythonVersion ||
         current.Requested is null || !current.Requested.OrderBy(item => item.Key, StringComparer.Ordinal).SequenceEqual(requested)))
         throw new CompilationException($"Зависимости для «{target}» расходятся с форт.lock. Выполните «baza-native пакет обновить»");
      var executable = Environment.GetEnvironmentVariable(EnvironmentVariable);
      // On Windows with no override, the py launcher receives "-3.12" as its first argument;
      // elsewhere "python3.11" is looked up on the path.
      var usesPythonLauncher = executable is null && OperatingSystem.IsWindows();
      if (executable is null) executable = usesPythonLauncher ? "py.exe" : "python" + pythonVersion;
      var launcherPrefix = usesPythonLauncher ? new[] { "-" + pythonVersion } : Array.Empty<string>();
      // The probe prints a four-element array: implementation, major.minor, platform tag and base
      // prefix. Element 3 later becomes the runtime root from which the standard library and DLLs
      // are copied.
      using var identity = JsonDocument.Parse(Execute(executable, launcherPrefix,
         ["-X", "utf8", "-I", "-c", "import json,sys,sysconfig; print(json.dumps([sys.implementation.name, '%d.%d'%sys.version_info[:2], sysconfig.get_platform(),sys.base_prefix]))"]));
      if (identity.RootElement[0].GetString() is not "cpython" || identity.RootElement[1].GetString() != pythonVersion ||
         identity.RootElement[2].GetString() != (target == "win64" ? "win-amd64" : "linux-x86_64"))
         throw new CompilationException($"Для «{target}» требуется CPython {pythonVersion} x64 для пакетов {requestedText}");
      // Holds the pip report, the requirements file and, on Windows, the staged packages; removed
      // in the finally block whether or not Run succeeds.
      var work = Directory.CreateTempSubdirectory("fort-pip-");
      try
      {
         // Resolution contacts the index only when there is no entry or an update is requested;
         // otherwise the locked profile is reused unchanged.
         var profile = current is null || update ? new Profile(pythonVersion, requested,
            Resolve(executable, launcherPrefix, requested, target, work.FullName)) : current;
         // Runs for locked profiles too, so a hand-edited lock is rejected before anything is
         // downloaded.
         Validate(profile, requested, target);
         if (!update)
         {
            // For an output of bin/app.exe, the environment becomes bin/fort-python; wheels are
            // looked up first in the project's .форт/wheels cache.
            var output = Path.GetDirectoryName(Path.GetFullPath(args[2]))!;
            Install(executable, launcherPrefix, profile, target, work.FullName,
               Path.Combine(output, "fort-python"), Path.Combine(project, ".форт", "wheels"), identity.RootElement[3].GetString()!);
         }
         // The lock is saved only after resolution and, outside update mode, a successful install,
         // so a failed install leaves форт.lock untouched.
         if (current is null || update)
         {
            lockFile.Targets[target] = profile;
            SourceFiles.Save(lockPath, JsonSerializer.Serialize(lockFile, Json) + "\n", true);
         }
         return 0;
      }
      finally { work.Delete(true); }
   }

   static JsonDocument ReadJson(string path)
   {
      // Comments are skipped so project and lock files may contain them; parse errors are reported
      // with the file path.
      try { return JsonDocument.Parse(File.ReadAllText(path), new() { CommentHandling = JsonCommentHandling.Skip }); }
      catch (JsonException x) { throw new CompilationException($"Некорректный JSON в «{path}»: {x.Message}"); }
   }

   /// <summary>
   /// Also throws when value is not an object, so chained calls report the key at the first level
   /// that cannot be entered.
   /// </summary>
   static JsonElement Required(JsonElement value, string key)
   {
      if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out var result))
         throw new CompilationException($"В настройках Python требуется поле «{key}»");
      return result;
   }

   static LockFile ReadLock(string path)
   {
      // A missing lock becomes an empty version-1 lock; the file is first written when an entry is
      // saved.
      if (!File.Exists(path)) return new LockFile(1, new(StringComparer.Ordinal));
      using var document = ReadJson(path);
      LockFile? lockFile;
      try { lockFile = document.RootElement.Deserialize<LockFile>() ?? throw new CompilationException("Пустой форт.lock"); }
      catch (JsonException x) { throw new CompilationException($"Некорректный форт.lock: {x.Message}"); }
      // Only version 1 is accepted, and a lock without a targets map is rejected.
      return lockFile is { Version: 1, Targets: not null } ? lockFile :
         throw new CompilationException("Неподдерживаемый формат форт.lock");
   }

   /// <summary>
   /// A name starts with a letter or digit and has at most 128 characters.
   /// </summary>
   static bool ValidName(string? text) =>
      text is not null && Regex.IsMatch(text, @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z");
   /// <summary>
   /// Only exact pins pass: "2.31.0" matches, while "&gt;=2.31" fails on its first character and
   /// "1.0,&lt;2" fails on the comma and the less-than sign.
   /// </summary>
   static bool ValidVersion(string? text) =>
      text is not null && Regex.IsMatch(text, @"\A[0-9][A-Za-z0-9.!+_-]{0,79}\z");
   /// <summary>
   /// Lowercases and collapses each run of dots, underscores and hyphens into one hyphen, as in PEP
   /// 503: "Zope.Interface" and "zope__interface" both become "zope-interface".
   /// </summary>
   static string NormalizeName(string name) => Regex.Replace(name.ToLowerInvariant(), "[._-]+", "-");

   // Автоматически ищем wheel для ABI целевого CPython.
   static Wheel[] Resolve(string executable, string[] prefix, SortedDictionary<string, string> requested, string target, string work)
   {
      var report = Path.Combine(work, "report.json");
      try
      {
         // The dry run with --report resolves the whole dependency tree against PyPI and writes
         // the set pip would install without installing it. Ignoring installed packages makes
         // every dependency appear in that set.
         Pip(executable, prefix, ["--dry-run", "--ignore-installed", "--index-url", "https://pypi.org/simple", "--report", report,
            ..requested.Select(item => item.Key + "==" + item.Value)]);
      }
      catch (CompilationException x) { throw new CompilationException($"Не удалось подобрать {String.Join(", ", requested.Select(item => item.Key + " " + item.Value))} для «{target}». {x.Message}"); }
      using var json = ReadJson(report);
      return Required(json.RootElement, "install").EnumerateArray().Select(item =>
      {
         var metadata = Required(item, "metadata");
         var download = Required(item, "download_info");
         var url = Required(download, "url").GetString()!;
         var sha256 = Required(Required(Required(download, "archive_info"), "hashes"), "sha256").GetString()!;
         // The file name is the unescaped last URL segment; a non-absolute URL yields "", which
         // Validate rejects.
         var file = Uri.TryCreate(url, UriKind.Absolute, out var absolute) ? Uri.UnescapeDataString(absolute.Segments[^1]) : "";
         // Entries are sorted by normalized name so the lock contents come out in a stable order.
         return new Wheel(NormalizeName(Required(metadata, "name").GetString()!), Required(metadata, "version").GetString()!, file, url, sha256);
      }).OrderBy(wheel => wheel.Name, StringComparer.Ordinal).ToArray();
   }

   static void Validate(Profile profile, SortedDictionary<string, string> requested, string target)
   {
      // Each wheel needs a plain .whl file name with no path separators, since Install combines it
      // with the cache directory. It also needs a 64-digit hex SHA-256 and an https URL on
      // files.pythonhosted.org with a default port, no user info, query or fragment, and a last
      // segment equal to File. Names must also be unique.
      if (profile.Wheels is not { Length: > 0 } || profile.Wheels.Any(wheel => wheel is null || !ValidName(wheel.Name) ||
         !ValidVersion(wheel.Version) || wheel.File is null || !Regex.IsMatch(wheel.File, @"\A[A-Za-z0-9_.+-]+\.whl\z") ||
         wheel.Sha256 is null || !Regex.IsMatch(wheel.Sha256, @"\A[0-9a-fA-F]{64}\z") || !Uri.TryCreate(wheel.Url, UriKind.Absolute, out var uri) ||
         uri.Scheme != "https" || uri.Host != "files.pythonhosted.org" || !uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
         Uri.UnescapeDataString(uri.Segments[^1]) != wheel.File) || profile.Wheels.Select(wheel => wheel.Name).Distinct(StringComparer.Ordinal).Count() != profile.Wheels.Length)
         throw new CompilationException($"В форт.lock для «{target}» требуются уникальные wheel из PyPI и SHA-256");
      // Every requested pin must appear with its exact version; extra wheels for dependencies are
      // allowed.
      foreach (var (name, version) in requested)
         if (!profile.Wheels.Any(wheel => wheel.Name == name && wheel.Version == version)) throw new CompilationException($"В форт.lock для «{target}» отсутствует {name} {version}");
   }

   static void Install(string executable, string[] prefix, Profile profile, string target, string work, string environment, string cache, string runtime)
   {
      var parent = Path.GetDirectoryName(environment)!;
      Directory.CreateDirectory(parent);
      // Held for the whole install, so two runs writing into the same output directory cannot
      // overlap.
      using var outputLock = new FileStream(Path.Combine(parent, ".форт-python-выход.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
      // An existing directory without the marker, or one that is a link or junction, is never
      // replaced.
      if (Directory.Exists(environment) && (!File.Exists(Path.Combine(environment, OwnershipMarker)) || File.GetAttributes(environment).HasFlag(FileAttributes.ReparsePoint)))
         throw new IOException($"Каталог «{environment}» занят");
      // Staging sits in the same parent so the final Directory.Move calls stay on one volume.
      var replacementWork = Directory.CreateDirectory(Path.Combine(parent, $".fort-python-{Guid.NewGuid():N}"));
      var previous = Path.Combine(replacementWork.FullName, "previous");
      var prepared = Path.Combine(replacementWork.FullName, "ready");
      try
      {
         var requirements = Path.Combine(work, "requirements.txt");
         File.WriteAllLines(requirements, profile.Wheels.Select(wheel =>
         {
            var local = Path.Combine(cache, wheel.File);
            // A cached wheel is used when present; --require-hashes still checks it against the
            // locked SHA-256.
            var source = File.Exists(local) ? new Uri(local).AbsoluteUri : wheel.Url;
            return $"{wheel.Name} @ {source} --hash=sha256:{wheel.Sha256}";
         }));
         // On Windows pip installs into the work directory first, so library path lengths can be
         // checked against their final location before anything is copied into staging.
         var packageTarget = target is "win64" ? Path.Combine(work, "packages") : Path.Combine(prepared, "packages");
         // No index and no dependency resolution: exactly the locked wheels are installed, because
         // the Profile already holds the full resolved set.
         Pip(executable, prefix, ["--target", packageTarget, "--ignore-installed", "--no-index", "--no-deps", "--no-compile", "--require-hashes", "-r", requirements]);
         var libraryName = target is "win64" ? "fort_py.dll" : "libfort_py.so";
         if (target is "win64")
         {
            // Lengths are checked against final environment paths, not staging paths, because the
            // final paths are the ones that get loaded.
            CheckWindowsLibraries(packageTarget, Path.Combine(environment, "packages"));
            CheckWindowsLibraryPath(Path.Combine(parent, libraryName));
            CheckWindowsLibraryPath(Path.Combine(parent, "python312.dll"));
            CopyRuntimeDirectory(Path.Combine(runtime, "Lib"), Path.Combine(prepared, "runtime", "Lib"));
            if (Directory.Exists(Path.Combine(runtime, "DLLs"))) CopyRuntimeDirectory(Path.Combine(runtime, "DLLs"), Path.Combine(prepared, "runtime", "DLLs"));
            if (File.Exists(Path.Combine(runtime, "LICENSE.txt"))) CopyRuntimeFile(Path.Combine(runtime, "LICENSE.txt"), Path.Combine(prepared, "runtime"));
            CheckWindowsLibraries(Path.Combine(prepared, "runtime"), Path.Combine(environment, "runtime"));
            CopyWindowsPackages(packageTarget, Path.Combine(prepared, "packages"));
            // The interpreter DLLs go into the output directory itself, outside fort-python.
            CopyRuntimeFile(Path.Combine(runtime, "python312.dll"), parent);
            foreach (var library in new[] { "python3.dll", "vcruntime140.dll", "vcruntime140_1.dll" })
               if (File.Exists(Path.Combine(runtime, library))) CopyRuntimeFile(Path.Combine(runtime, library), parent);
         }
         // The native bridge library is copied from this tool's own directory for both targets.
         CopyRuntimeFile(Path.Combine(AppContext.BaseDirectory, libraryName), parent);
         // Lists every .pyd and .dll under staging as a path prefixed with fort-python, in ordinal
         // order.
         if (target is "win64")
            File.WriteAllLines(Path.Combine(prepared, "native-libraries.txt"),
               Directory.EnumerateFiles(prepared, "*", SearchOption.AllDirectories).Where(IsWindowsLibrary)
                  .Select(file => Path.Combine("fort-python", Path.GetRelativePath(prepared, file)))
                  .OrderBy(path => path, StringComparer.Ordinal));
         // Written last, just before the swap, and records the target.
         File.WriteAllText(Path.Combine(prepared, OwnershipMarker), target + "\n");
         // The old environment is moved aside first; if moving the staged tree in fails, it is
         // moved back before the error propagates.
         if (Directory.Exists(environment)) Directory.Move(environment, previous);
         try { Directory.Move(prepared, environment); }
         catch
         {
            if (Directory.Exists(previous)) Directory.Move(previous, environment);
            throw;
         }
      }
      finally
      {
         // The work directory, including any previous environment, is deleted unless the old
         // environment was moved aside and could not be restored. In that case it is kept so the
         // old contents are not lost.
         if (Directory.Exists(environment) || !Directory.Exists(previous)) replacementWork.Delete(true);
      }
   }

   static bool IsWindowsLibrary(string path)
   {
      var extension = Path.GetExtension(path);
      // The comparison ignores case, so ".PYD" and ".Dll" count as libraries.
      return extension.Equals(".pyd", StringComparison.OrdinalIgnoreCase) || extension.Equals(".dll", StringComparison.OrdinalIgnoreCase);
   }

   static void CheckWindowsLibraries(string from, string destination)
   {
      foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
         if (IsWindowsLibrary(file)) CheckWindowsLibraryPath(Path.Combine(destination, Path.GetRelativePath(from, file)));
   }

   /// <summary>
   /// File.Copy does not overwrite, which relies on staging being a freshly created directory.
   /// </summary>
   static void CopyWindowsPackages(string from, string to)
   {
      foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
      {
         var relative = Path.GetRelativePath(from, file);
         var destination = Path.Combine(to, relative);
         Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
         File.Copy(file, destination);
      }
   }

   static void CheckWindowsLibraryPath(string path)
   {
      // At 260 characters or more the error carries a code, reason, path and hint for structured
      // reporting.
      if (path.Length >= 260) throw new CompilationException(
            $"Путь к библиотеке Python «{path}» содержит {path.Length} символов. " +
            "Укажите более короткий каталог выхода в форт.проект") { Code = "FTPY0001", Reason = "path-too-long", ProblemPath = path, Hint = "Укажите более короткий каталог выхода в форт.проект" };
   }

   // Копируем только переносимую стандартную библиотеку без пользовательских site-packages и временных каталогов. Так
   // результат автономен и не зависит от установки CPython на машине разработчика.
   static void CopyRuntimeDirectory(string from, string to)
   {
      Directory.CreateDirectory(to);
      foreach (var file in Directory.EnumerateFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
      foreach (var directory in Directory.EnumerateDirectories(from))
      {
         var name = Path.GetFileName(directory);
         // Link directories are skipped so the recursion never leaves the runtime tree.
         if (name is "site-packages" or "__pycache__" or "test" or "tests" or "ensurepip" ||
            File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint)) continue;
         CopyRuntimeDirectory(directory, Path.Combine(to, name));
      }
   }

   /// <summary>
   /// Copies to a temporary name in the destination directory, then moves it over the target with
   /// overwrite, so the destination never holds a half-written file. It returns early when source
   /// and destination are the same file, comparing without case on Windows.
   /// </summary>
   static void CopyRuntimeFile(string from, string to)
   {
      var destination = Path.Combine(to, Path.GetFileName(from));
      if (Path.GetFullPath(from).Equals(Path.GetFullPath(destination), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return;
      var temp = Path.Combine(to, $".fort-copy-{Guid.NewGuid():N}");
      try { File.Copy(from, temp); File.Move(temp, destination, true); }
      finally { File.Delete(temp); }
   }

   /// <summary>
   /// -I and --isolated ignore user site packages, environment settings and config.
   /// --only-binary=:all: restricts pip to wheels, so no source distribution is ever built.
   /// </summary>
   static void Pip(string executable, string[] prefix, string[] arguments) =>
      Execute(executable, prefix, ["-X", "utf8", "-I", "-m", "pip", "--isolated", "--disable-pip-version-check",
         "install", "--only-binary=:all:", "--no-input", ..arguments]);

   static string Execute(string executable, string[] prefix, string[] arguments)
   {
      var start = new System.Diagnostics.ProcessStartInfo(executable)
      {
         UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
         StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
      };
      // Points pip at the null device so no configuration file can change its behaviour.
      start.Environment["PIP_CONFIG_FILE"] = OperatingSystem.IsWindows() ? "NUL" : "/dev/null";
      foreach (var argument in prefix.Concat(arguments)) start.ArgumentList.Add(argument);
      System.Diagnostics.Process process;
      try { process = System.Diagnostics.Process.Start(start) ?? throw new IOException("Не удалось запустить CPython"); }
      catch (System.ComponentModel.Win32Exception) { throw new CompilationException($"Не удалось запустить CPython «{executable}». Можно указать его через {EnvironmentVariable}"); }
      using (process)
      {
         // Both pipes are drained asynchronously before waiting, so a full stdout or stderr buffer
         // cannot block the child forever.
         var output = process.StandardOutput.ReadToEndAsync();
         var error = process.StandardError.ReadToEndAsync();
         process.WaitForExit();
         if (process.ExitCode != 0) throw new CompilationException($"CPython завершился с кодом {process.ExitCode}. {error.GetAwaiter().GetResult().Trim()}");
         return output.GetAwaiter().GetResult();
      }
   }

   /// <summary>
   /// Basic Latin and Cyrillic are left unescaped so the Russian keys in форт.lock are written as
   /// readable text.
   /// </summary>
   static readonly JsonSerializerOptions Json = new()
   {
      WriteIndented = true,
      Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.BasicLatin, System.Text.Unicode.UnicodeRanges.Cyrillic)
   };
   /// <summary>
   /// Records whose JSON property names define the форт.lock layout: a version, then a map of
   /// targets to profiles with the CPython version, the requested pins and the resolved wheels.
   /// </summary>
   sealed record LockFile([property: System.Text.Json.Serialization.JsonPropertyName("версия")] int Version,
      [property: System.Text.Json.Serialization.JsonPropertyName("цели")] SortedDictionary<string, Profile> Targets);
   sealed record Profile([property: System.Text.Json.Serialization.JsonPropertyName("cpython")] string Python,
      [property: System.Text.Json.Serialization.JsonPropertyName("запрошено")] SortedDictionary<string, string> Requested,
      [property: System.Text.Json.Serialization.JsonPropertyName("пакеты")] Wheel[] Wheels);
   sealed record Wheel([property: System.Text.Json.Serialization.JsonPropertyName("имя")] string Name,
      [property: System.Text.Json.Serialization.JsonPropertyName("версия")] string Version,
      [property: System.Text.Json.Serialization.JsonPropertyName("файл")] string File,
      [property: System.Text.Json.Serialization.JsonPropertyName("адрес")] string Url, [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256);
}
