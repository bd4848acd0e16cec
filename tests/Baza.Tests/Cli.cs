/*
 * Starts the built baza tool as a child process and returns its exit code, standard output and
 * standard error; every helper ends in Pipe.
 */
using System.Diagnostics;

namespace Baza.Tests;

/// <summary>Starts the built `baza` tool (beside this test assembly) and collects what it prints.</summary>
internal static class Cli
{
    internal static string Tool(string name = "baza") => Path.Combine(AppContext.BaseDirectory, name);

    internal static (int Code, string Output, string Errors) RunIn(string directory, IDictionary<string, string>? environment, params string[] args)
        => Pipe(null, directory, environment, args);

    /// <summary>Runs the tool with <paramref name="input"/> on its standard input (null: none redirected).</summary>
    internal static (int Code, string Output, string Errors) Pipe(string? input, string directory, IDictionary<string, string>? environment, params string[] args)
    {
        var start = new ProcessStartInfo(Tool()) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input is not null, WorkingDirectory = directory };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Given entries are set on top of the inherited environment, replacing keys that already
        // exist.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) start.Environment[key] = value;
        using var process = Process.Start(start)!;
        if (input is not null)
        {
            process.StandardInput.Write(input);
            // Closing standard input gives the tool end of input, which a tool that reads all of
            // it waits for.
            process.StandardInput.Close();
        }
        // Both streams are read concurrently before waiting, so a full pipe on either one cannot
        // stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, output.Result, errors.Result);
    }

    internal static (int Code, string Output, string Errors) Run(params string[] args) => RunIn(Directory.GetCurrentDirectory(), null, args);

    internal static string TempDirectory() => Directory.CreateTempSubdirectory("baza-test-").FullName;
}
