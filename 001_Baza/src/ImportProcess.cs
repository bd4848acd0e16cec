using System.Diagnostics;

namespace Baza;

internal static class ImportProcess
{
    /// <summary>
    /// Milliseconds is wall time measured from just before the process starts. A timed-out run has
    /// no exit code or output.
    /// </summary>
    internal sealed record Execution(int ExitCode, byte[] Output, byte[] Errors, double Milliseconds, bool TimedOut = false)
    {
        internal TimeSpan Elapsed => TimeSpan.FromMilliseconds(Milliseconds);
    }

    /// <summary>
    /// streamLimit applies to stdout and stderr separately. The default is 8 MiB for each stream.
    /// A timeout throws, unless timeoutAsResult asks for a TimedOut execution instead.
    /// </summary>
    internal static async Task<Execution> Run(
        string file,
        IEnumerable<string> arguments,
        string directory,
        byte[] input,
        TimeSpan timeout,
        int streamLimit = 8 * 1024 * 1024,
        IReadOnlyDictionary<string, string>? environment = null,
        bool timeoutAsResult = false)
    {
        ProcessStartInfo startup = new(file)
        {
            UseShellExecute = false,
            WorkingDirectory = directory,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (string argument in arguments) startup.ArgumentList.Add(argument);
        if (environment is not null) foreach ((string key, string item) in environment) startup.Environment[key] = item;
        using CancellationTokenSource clock = new(timeout);
        using CancellationTokenSource limits = CancellationTokenSource.CreateLinkedTokenSource(clock.Token);
        // This is set before cancelling, so the handler can tell an overflow from a timeout.
        int exceeded = 0;
        Stopwatch stopwatch = Stopwatch.StartNew();
        using Process process = Process.Start(startup) ?? throw new IOException($"Не удалось запустить «{file}».");

        async Task<byte[]> Collect(Stream stream)
        {
            using MemoryStream storage = new();
            byte[] chunk = new byte[16 * 1024];
            while (true)
            {
                int read = await stream.ReadAsync(chunk, limits.Token).ConfigureAwait(false);
                if (read == 0) break;
                // The check runs before writing, so storage never exceeds streamLimit. With
                // 8,388,600 bytes stored, a 16 KiB chunk would overflow and stops the run.
                if (storage.Length + read > streamLimit)
                {
                    Interlocked.Exchange(ref exceeded, 1);
                    await limits.CancelAsync().ConfigureAwait(false);
                    throw new OperationCanceledException(limits.Token);
                }
                storage.Write(chunk, 0, read);
            }
            return storage.ToArray();
        }
        async Task WriteInput()
        {
            // The child may exit or close its stdin before reading everything. Closing the stream
            // signals end of input either way; closing after such a child fails the same way as the write.
            try { await process.StandardInput.BaseStream.WriteAsync(input, limits.Token).ConfigureAwait(false); }
            catch (IOException) { }
            finally { try { process.StandardInput.Close(); } catch (IOException) { } }
        }

        // Both pipes are drained at the same time, so a child that fills one pipe's buffer cannot
        // block while the other pipe is being read.
        Task<byte[]> output = Collect(process.StandardOutput.BaseStream);
        Task<byte[]> errors = Collect(process.StandardError.BaseStream);
        Task[] completion = [process.WaitForExitAsync(limits.Token), output, errors, WriteInput()];
        Task all = Task.WhenAll(completion);
        // WaitAsync returns on cancellation even if a task does not observe the token itself.
        try { await all.WaitAsync(limits.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (limits.IsCancellationRequested)
        {
            // This throws InvalidOperationException when the process has already exited.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // The abandoned tasks may still fault later. Reading their exception keeps it from
            // surfacing as an unobserved task exception.
            _ = all.ContinueWith(task => task.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            if (exceeded == 0 && timeoutAsResult) return new Execution(-1, [], [], stopwatch.Elapsed.TotalMilliseconds, true);
            throw new CompilationException(exceeded == 1 ? $"Вывод команды «{file}» превысил {streamLimit} байт на поток." : $"Команда «{file}» не завершилась за {timeout.TotalMilliseconds:0} мс.");
        }
        return new Execution(process.ExitCode, await output.ConfigureAwait(false), await errors.ConfigureAwait(false), stopwatch.Elapsed.TotalMilliseconds);
    }
}
