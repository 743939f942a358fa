/*
 * Builds a throwaway install of the Monitor in a temporary folder and runs it as a process. The
 * install holds the Monitor's build output, the service assembly copied as
 * Bin/ZalmeZa.Service.exe, an updater executable that records its arguments, and a releases folder
 * served by a Python file server. Tests add release folders, point the service settings file at
 * that server and read the Monitor's console output. They check the startup and scheduled update
 * checks, the scheduler's on/off switch, and the copy endpoint the service uses for attachments on
 * network shares.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;
using ZalmeZa.Monitor.Infrastructure;
using ZalmeZa.Monitor.Models;

namespace ZalmeZa.Tests;

/// <summary>
/// The install layout the Monitor expects: Monitor/, Bin/ZalmeZa.Service.exe, "Bin\Updater"/ with the
/// updater stand-in, and the update file server stand-in answering from releases/.
/// </summary>
public sealed class MonitorInstall : IDisposable
{
    /// <summary>
    /// Every process started through Start is kept here so that Dispose can dispose them all before
    /// deleting Root.
    /// </summary>
    private readonly List<ProgramProcess> _processes = [];

    public MonitorInstall()
    {
        Root = Directory.CreateTempSubdirectory("zalmeza-install-").FullName;
        var monitorOutput = ProgramProcess.BuildOutput("src/ZalmeZa.Monitor");
        foreach (var file in Directory.GetFiles(monitorOutput, "*", SearchOption.AllDirectories))
        {
            // Relative paths are kept, so subfolders of the build output land in the same place
            // under Monitor.
            var target = Path.Combine(Root, "Monitor", Path.GetRelativePath(monitorOutput, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        Directory.CreateDirectory(Path.Combine(Root, "Bin"));
        Directory.CreateDirectory(UpdaterFolder);
        File.Copy(Path.Combine(ProgramProcess.BuildOutput("src/ZalmeZa.Service"), "ZalmeZa.Service.dll"), Path.Combine(Root, "Bin", "ZalmeZa.Service.exe"));
        File.Copy(Path.Combine(ProgramProcess.RepoRoot, "stubs", "ZalmeZa.Service.Updater.exe"), Path.Combine(UpdaterFolder, "ZalmeZa.Service.Updater.exe"));
        Directory.CreateDirectory(Releases);
    }

    public string Root { get; }
    /// <summary>
    /// The backslash is part of the string; on a platform where it is not a separator, this is a
    /// single folder under Root whose name contains it.
    /// </summary>
    public string UpdaterFolder => Path.Combine(Root, @"Bin\Updater");
    public string Releases => Path.Combine(Root, "releases");
    public string ServiceSettingsPath => Path.Combine(Root, "settings.json");

    /// <summary>The service's shipped settings.json with Api:Url pointed at a started update server stand-in.</summary>
    public void StartUpdateServer()
    {
        var port = ProgramProcess.FreePort();
        // The server gets the releases folder and a free port, and its listening line is awaited
        // before the settings file is pointed at it.
        var server = Start(new ProgramProcess("python3", [Path.Combine(ProgramProcess.RepoRoot, "stubs", "update_file_server.py"), Releases, port.ToString()]));
        server.WaitForOutputAsync("Update file server stand-in on").GetAwaiter().GetResult();
        var shipped = File.ReadAllText(Path.Combine(ProgramProcess.BuildOutput("src/ZalmeZa.Service"), "settings.json"));
        // The service's shipped settings are reused with only the update host replaced, so Api:Url
        // leads to the local server; until this runs, no settings file exists.
        File.WriteAllText(ServiceSettingsPath, shipped.Replace("https://files.updates.example", $"http://127.0.0.1:{port}"));
    }

    public void AddRelease(string version, bool disabled = false)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Releases, version)).FullName;
        // The installer's text names its version, so a test can tell which release was downloaded;
        // an empty file named disabled marks the release as turned off.
        File.WriteAllText(Path.Combine(folder, "ZalmeZa.Service.Setup.exe"), $"installer {version}");
        if (disabled)
            File.WriteAllText(Path.Combine(folder, "disabled"), string.Empty);
    }

    public ProgramProcess StartMonitor(params string[] arguments)
    {
        // Returns only after the scheduler line, which Program logs after the startup check, so
        // the check's result is already in Output.
        var monitor = Start(new ProgramProcess(Path.Combine(Root, "Monitor", "ZalmeZa.Monitor"),
            [$"--ServiceSettingsPath={ServiceSettingsPath}", .. arguments], workingDirectory: Root));
        monitor.WaitForOutputAsync("Actualización automática:").GetAwaiter().GetResult();
        return monitor;
    }

    public void Dispose()
    {
        _processes.ForEach(p => p.Dispose());
        Directory.Delete(Root, recursive: true);
    }

    private ProgramProcess Start(ProgramProcess process)
    {
        _processes.Add(process);
        return process;
    }
}

public class MonitorTests
{
    [Fact]
    public async Task Monitor_ReportsNewVersion_DownloadsItAtScheduledTime_AndStartsUpdater()
    {
        using var install = new MonitorInstall();
        install.AddRelease("1.0.0.4");
        install.AddRelease("1.0.0.5");
        install.StartUpdateServer();

        var monitor = install.StartMonitor($"--UpdateScheduleTime={DateTime.Now.AddSeconds(6):HH:mm:ss}");
        Assert.Contains("Nueva version disponible: 1.0.0.5", monitor.Output);
        await monitor.WaitForOutputAsync("Actualizando a version v1.0.0.5", timeoutSeconds: 30);

        // The downloaded installer lands in Root/Updater, apart from the updater's own folder.
        var installer = Path.Combine(install.Root, "Updater", "ZalmeZa.Service.Setup.exe");
        Assert.Equal("installer 1.0.0.5", File.ReadAllText(installer));
        var recorded = Path.Combine(install.UpdaterFolder, "updater_args.txt");
        // The updater writes its command-line arguments to a file, one per line, and the test
        // waits for all three before comparing them.
        await monitor.WaitUntilAsync(() => File.Exists(recorded) && File.ReadAllLines(recorded).Length == 3, "the updater's arguments");
        Assert.Equal(
            [$"/i:{installer}", "/a:/VERYSILENT /SUPPRESSMSGBOXES /FORCECLOSEAPPLICATIONS /NORESTART", "/p:ZalmeZa.Monitor"],
            File.ReadAllLines(recorded));
    }

    [Theory]
    [InlineData("1.0.0.0", "Tiene la ultima version: v1.0.0.0")]
    [InlineData("1.0.0.7 disabled", "La version remota se encuentra deshabilitada.")]
    [InlineData("1.0.0.beta", "La version remota no tiene un formato valido: 1.0.0.beta")]
    [InlineData(null, "No se encontro el archivo de configuracion del servicio")]
    public void Monitor_StartupCheck_ReportsWhatTheUpdateServerAnswers(string? release, string expected)
    {
        using var install = new MonitorInstall();
        if (release is not null)
        {
            install.AddRelease(release.Split(' ')[0], disabled: release.EndsWith(" disabled"));
            install.StartUpdateServer();
        }

        var monitor = install.StartMonitor();

        Assert.Contains(expected, monitor.Output);
        // None of these startup results leads to a download, so the Updater folder must not exist.
        Assert.False(Directory.Exists(Path.Combine(install.Root, "Updater")));
    }

    [Fact]
    public async Task Scheduler_RunsTaskAtScheduledTime_AndNotWhileAutoUpdateIsOff()
    {
        var at = DateTime.Now.AddSeconds(2);
        var ranAt = new TaskCompletionSource<DateTime>();
        var runsWhileOff = 0;
        using var on = new TaskSchedulerService(new AppSettings { UpdateScheduleTime = $"{at:HH:mm:ss}" },
            () => { ranAt.TrySetResult(DateTime.Now); return Task.CompletedTask; });
        using var off = new TaskSchedulerService(new AppSettings { IsAutoUpdateEnabled = false, UpdateScheduleTime = $"{at:HH:mm:ss}" },
            () => { Interlocked.Increment(ref runsWhileOff); return Task.CompletedTask; });

        on.Start();
        off.Start();

        // UpdateScheduleTime holds whole seconds, so the run is due at the truncated time. For at
        // = 10:00:02.730 it is due at 10:00:02.000, and the run must fall between 10:00:01.900 and
        // 10:00:03.000.
        var scheduled = at.AddMilliseconds(-at.Millisecond);
        Assert.InRange(await ranAt.Task.WaitAsync(TimeSpan.FromSeconds(10)), scheduled.AddMilliseconds(-100), scheduled.AddSeconds(1));
        // One extra second gives the disabled scheduler time to fire if it were going to; its
        // count must stay zero.
        await Task.Delay(TimeSpan.FromSeconds(1));
        Assert.Equal(0, runsWhileOff);
    }

    [Fact]
    public async Task NetworkShareAttachment_IsCopiedByMonitor_SentByService_AndTheCopyDeleted()
    {
        using var install = new MonitorInstall();
        var sharePath = @"\\srv\tickets\ticket.pdf";
        // Where backslash is not a separator, Path.Combine makes this a single file name inside
        // Root. The Monitor, started with Root as its working directory, then finds the file under
        // the same relative name.
        File.WriteAllText(Path.Combine(install.Root, sharePath), "%PDF-1.4 desde la red");
        // The Monitor starts before the service so its copy endpoint is already listening when the
        // service asks for a copy.
        var monitor = install.StartMonitor();
        using var mock = new MockApiHost();
        using var service = new ServiceHost(mock.Url);

        using var response = await service.Client.PostAsJsonAsync("/bridge/twilio/sendv1",
            new { To = "5512345678", Text = "ticket de red", File = sharePath });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(body.GetProperty("success").GetBoolean());
        // The service logs the temp path it got from the Monitor, and the Monitor logs the same
        // path after its arrow.
        var copy = Regex.Match(service.Process.Output, @"IPC Monitor: (\S+)").Groups[1].Value;
        Assert.Contains($"-> {copy}", monitor.Output);
        // The mock reports the original file name and 21 bytes, the length of the ASCII text
        // written above: 8 for the PDF marker plus 13 for the rest.
        Assert.Contains($"Archivo recibido: {Path.GetFileName(sharePath)} (21 bytes)", mock.Process.Output);
        // The temp copy is gone once the send has finished.
        Assert.False(File.Exists(copy));

        // A path that does not exist gets a 404 straight from the Monitor.
        using var missing = await service.Client.PostAsync("http://127.0.0.1:6060/copiar/", new StringContent(@"\\srv\tickets\no-existe.pdf"));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }
}
