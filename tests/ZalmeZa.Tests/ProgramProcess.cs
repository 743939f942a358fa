/*
 * Starts a program as a child process and collects every stdout and stderr line into one locked
 * buffer, which tests can poll until some text appears, a condition holds, a deadline passes or
 * the process exits. Static helpers find the repository root by walking up from the test binaries
 * to the solution file, build paths into a project's build output for the tests' own
 * configuration, and pick a loopback port that is free at that moment. A test creates the process
 * and waits on it, then calls Stop for a SIGTERM shutdown or Dispose, which kills the whole
 * process tree if it is still running. Test parallelization is switched off for the whole
 * assembly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZalmeZa.Tests;

/// <summary>
/// One of the product's programs, started as a process the way its users start it.
/// </summary>
public sealed class ProgramProcess : IDisposable
{
    /// <summary>
    /// Resolved once, when the type is first used; default working directories and all build-output
    /// paths are based on it.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();

    /// <summary>
    /// Read from the test assembly's own configuration attribute, such as Debug or Release, so
    /// programs run from the build that matches the tests; the ! assumes the attribute is present.
    /// </summary>
    private static readonly string Configuration =
        typeof(ProgramProcess).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;

    private readonly Process _process;
    /// <summary>
    /// Written by the two data handlers, which can fire on other threads, and read by Output, so
    /// every access locks on this builder.
    /// </summary>
    private readonly StringBuilder _output = new();

    public ProgramProcess(string fileName, IEnumerable<string> arguments, string? workingDirectory = null)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workingDirectory ?? RepoRoot
        };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        _process = new Process { StartInfo = startInfo };
        // Both streams feed one buffer, so the order of stdout and stderr lines follows their
        // arrival.
        _process.OutputDataReceived += (_, e) => Append(e.Data);
        _process.ErrorDataReceived += (_, e) => Append(e.Data);
        _process.Start();
        // Asynchronous reading must start after Start; without it the handlers never fire, and a
        // program that writes a lot could block on a full pipe.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>bin folder of a program, built with the tests' own configuration.</summary>
    public static string BuildOutput(string projectFolder) =>
        Path.Combine(RepoRoot, projectFolder, "bin", Configuration, "net10.0");

    public static ProgramProcess Dotnet(string projectFolder, string assemblyName, params string[] arguments) =>
        new("dotnet", [Path.Combine(BuildOutput(projectFolder), assemblyName + ".dll"), .. arguments]);

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused loopback port, and the listener is released on
    /// return. The port is therefore free only at that moment, which is enough for a closed-port
    /// target or a new program's port.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public Task WaitForOutputAsync(string text, int timeoutSeconds = 60) =>
        WaitUntilAsync(() => Output.Contains(text), $"'{text}' in the output", timeoutSeconds);

    /// <summary>
    /// Polls every 100 ms. The condition is tested before the exit check, so output already
    /// collected still satisfies it after the process ends. An exited process fails at once rather
    /// than waiting out the timeout, and the exception carries the whole output.
    /// </summary>
    public async Task WaitUntilAsync(Func<bool> condition, string what, int timeoutSeconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            if (_process.HasExited || DateTime.UtcNow > deadline)
                throw new TimeoutException($"Waited for {what}. Output:\n{Output}");
            await Task.Delay(100);
        }
    }

    /// <summary>Stops the program as its host stops it (SIGTERM) and waits for it to exit.</summary>
    public void Stop()
    {
        // SIGTERM is sent through the kill command instead of Process.Kill, so the program runs
        // its normal shutdown; this needs a kill executable on the path.
        using (var kill = Process.Start("kill", ["-TERM", _process.Id.ToString()]))
            kill.WaitForExit();
        // Waits at most 60 seconds; a program still running after that is killed later by Dispose.
        _process.WaitForExit(60_000);
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            // Also ends child processes, then waits so the handle is released only after exit.
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
        }
        _process.Dispose();
    }

    private void Append(string? line)
    {
        // A null line marks the end of a stream and is not stored.
        if (line is null)
            return;
        lock (_output) _output.AppendLine(line);
    }

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs one folder at a time; if no ancestor holds the solution file, Parent becomes null
        // and the loop throws.
        while (!File.Exists(Path.Combine(directory.FullName, "ZalmeZa.slnx")))
            directory = directory.Parent!;
        return directory.FullName;
    }
}
