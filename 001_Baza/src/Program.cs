/*
 * Command-line entry point: an optional leading --диагностика-json flag is removed, the first
 * remaining word picks a handler, and the handler's return value becomes the exit code. Exceptions
 * that Refused accepts become one stderr line with exit code 1, either JSON with message, file,
 * line and column, or text in the form file:line:column: message.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Baza;

internal static class Program
{
    private const string Usage = "Использование: baza [--диагностика-json] прошивка|перенести|сверить-перенос|пакет|привязка|проект|защита|отладить|--синтаксис|--синтаксис-json|--символ|--проверить-примеры|--разделы-синтаксиса ...";

    /// <summary>Первое слово выбирает команду; ошибка сборки или команды даёт код 1 и сообщение в stderr.</summary>
    private static int Main(string[] args)
    {
        // The flag counts only when it is the very first argument.
        bool json = args.Length > 0 && args[0] == "--диагностика-json";
        if (json) args = args[1..];
        try
        {
            // Handlers get the arguments after the command word; FortTools gets all of them,
            // because its command word is itself an option.
            string[] rest = args.Length > 0 ? args[1..] : [];
            switch (args.Length > 0 ? args[0] : "")
            {
                case "прошивка": return Firmware.Run(rest);
                case "перенести": return SourceProjectImport.Run(rest);
                case "сверить-перенос": return ProjectImportCheck.Run(rest);
                case "пакет": return PythonPackages.Run(rest);
                // привязка returns nothing, so its success code is always 0.
                case "привязка": CBinding.Generate(rest); return 0;
                case "проект": return NativeProject.Build(rest, json);
                case "защита": return ProtectedProjectCommand.Run(rest);
                case "отладить": return SourceDebugger.Run(rest);
                case "--синтаксис" or "--синтаксис-json" or "--символ" or "--проверить-примеры" or "--разделы-синтаксиса": return FortTools.Run(args);
                // An empty or unknown command reports Usage as an error, with exit code 1.
                default: throw new CompilationException(Usage);
            }
        }
        catch (Exception error) when (Refused(error))
        {
            // Other refused exceptions are wrapped so they print without a file or position; any
            // exception that Refused does not accept propagates out of Main.
            CompilationException problem = error as CompilationException ?? new(error.Message);
            string message = CliLanguage.Diagnostic(problem.Message);
            if (json)
                Console.Error.WriteLine(JsonSerializer.Serialize(new { message, file = problem.SourceName, line = problem.Line, column = problem.Column },
                    new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            else
                Console.Error.WriteLine(problem.SourceName is null ? message
                    : problem.Line > 0 ? $"{problem.SourceName}:{problem.Line}:{problem.Column}: {message}" : $"{problem.SourceName}: {message}");
            return 1;
        }
    }

    /// <summary>Files, processes and encodings refused at run time end as messages too, without a location (also in baza-native).</summary>
    internal static bool Refused(Exception error) =>
        error is CompilationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.Text.DecoderFallbackException or JsonException;
}
