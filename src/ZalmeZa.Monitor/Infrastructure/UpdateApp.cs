/*
 * Checks a remote file service for a newer build of a sibling service executable and, when one is
 * found, downloads its installer and hands it to a separate updater process. CheckUpdate drives
 * the whole flow: it reads the service settings and the local executable's file version, builds
 * the request URL with BuildFilesUrl, sends it with identifying headers through
 * SendUpdateRequestAsync, deserializes the reply into FileData records and compares versions.
 * Every outcome comes back as a readable message string rather than an exception, and each is also
 * appended to a fixed log file through LogAsync. The service, updater and download locations are
 * all resolved relative to the monitor's base directory.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using ZalmeZa.Monitor.Models;

namespace ZalmeZa.Monitor.Infrastructure;

/// <summary>
/// Shape of each element in the JSON array returned by the files endpoint. CheckUpdate treats
/// Enabled as on only when it equals 1, uses Url as the installer download location, and
/// substitutes a name built from the version when FileName is absent.
/// </summary>
public class FileData
{
    public int Id { get; set; }

    public int System { get; set; }

    public string? FileName { get; set; }

    public string? Version { get; set; }

    public long Size { get; set; }

    public string? Description { get; set; }

    public DateTime LastUpdateOn { get; set; }

    public int Enabled { get; set; }

    public string? Url { get; set; }
}

internal class UpdateApp
{
    /// <summary>
    /// One static client serves both the version query and the installer download for every
    /// instance, so connections are reused instead of being opened per call.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    private const int SystemApp = 36;
    /// <summary>
    /// Used only when the service settings leave the API URL empty or whitespace.
    /// </summary>
    private const string DefaultUpdateApiUrl = "https://files.updates.example";
    private const string ServiceExecutableName = "ZalmeZa.Service.exe";
    private const string UpdaterExecutableName = "ZalmeZa.Service.Updater.exe";

    private readonly AppSettings _settings;
    /// <summary>
    /// Fixed absolute path; LogAsync rolls it over to a single backup once it passes 10 MB.
    /// </summary>
    private readonly string _logFilePath = @"C:\ZalmeZa\Monitor\update_monitor.log";

    public UpdateApp(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// With startup set, the method only reports whether a newer version exists and never
    /// downloads. With force set, the version comparison is skipped and the installer is fetched
    /// even when the remote build is not newer. Every path returns a message, and the outer catch
    /// turns unexpected failures such as bad JSON, download errors or IO errors into one.
    /// </summary>
    public async Task<string> CheckUpdate(bool force = false, bool startup = false)
    {
        string? responseContent = null;

        try
        {
            // Load Service settings to get the update API URL and client identifiers.
            var serviceSettings = SettingsManager.LoadServiceSettings(_settings.ServiceSettingsPath);
            if (serviceSettings == null)
            {
                await LogAsync($"[ERROR] No se encontro el archivo de configuracion del servicio: {_settings.ServiceSettingsPath}");
                return $"No se encontro el archivo de configuracion del servicio: {_settings.ServiceSettingsPath}";
            }

            var serviceExecutablePath = GetServiceExecutablePath();
            if (!File.Exists(serviceExecutablePath))
            {
                await LogAsync($"[ERROR] No se encontro el ejecutable del servicio: {serviceExecutablePath}");
                return $"No se encontro el ejecutable del servicio: {serviceExecutablePath}";
            }

            // FileVersion supplies the full version string sent to the API, while FilePrivatePart
            // of the same info is what the later comparison uses.
            var serviceVersionInfo = FileVersionInfo.GetVersionInfo(serviceExecutablePath);
            var version = serviceVersionInfo.FileVersion;
            await LogAsync($"[INFO] serviceVersionInfo: {serviceVersionInfo} version: {version}");
            if (string.IsNullOrWhiteSpace(version))
            {
                await LogAsync("[ERROR] No se pudo obtener la version de ZalmeZa.Service.exe");
                return "No se pudo obtener la version de ZalmeZa.Service.exe.";
            }

            // Missing or non-numeric identifiers fall back to 999 and 1, so the URL segments and
            // headers always carry numbers.
            var client = ParseIntegerOrDefault(serviceSettings.MessagingApi.Client, 999);
            var site = ParseIntegerOrDefault(serviceSettings.MessagingApi.Site, 1);
            var clientName = serviceSettings.MessagingApi.RestaurantName;
            var updateApiUrl = string.IsNullOrWhiteSpace(serviceSettings.Api.Url)
                ? DefaultUpdateApiUrl
                : serviceSettings.Api.Url;

            var apiUrl = BuildFilesUrl(updateApiUrl, SystemApp.ToString(), version, client, site, clientName);
            await LogAsync($"[INFO] client: {client} site: {site} clientName: {clientName} updateApiUrl: {updateApiUrl} apiUrl: {apiUrl}");

            // HttpRequestException and TaskCanceledException must be caught before the general
            // Exception; HttpClient reports a timeout as TaskCanceledException, so that branch is
            // the timeout message.
            try
            {
                using var response = await SendUpdateRequestAsync(apiUrl, client, site, updateApiUrl).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    await LogAsync($"[ERROR] (382) al llamar al API - {response.StatusCode}");
                    return $"Error (382) al llamar al API - {response.StatusCode}";
                }
                responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                await LogAsync($"[INFO] responseContent: {responseContent}");
            }
            catch (HttpRequestException httpEx)
            {
                await LogAsync($"[ERROR] (383) error de red - {httpEx.Message}");
                return "Error (383) de red al llamar al API";
            }
            catch (TaskCanceledException timeoutEx)
            {
                await LogAsync($"[ERROR] (384) timeout - {timeoutEx.Message}");
                return "Error (384) timeout al llamar al API";
            }
            catch (Exception ex)
            {
                await LogAsync($"[ERROR] (385) error inesperado al llamar al API - {ex.Message}");
                return "Error (385) inesperado al llamar al API";
            }

            // Case-insensitive matching lets camelCase JSON names bind to the FileData properties;
            // the indent and null-ignore settings only affect writing and play no part here.
            var serializerOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

            // responseContent is set here, because the inner try either assigns it or returns.
            // Malformed JSON throws and lands in the outer catch.
            var filesData = JsonSerializer.Deserialize<List<FileData>>(responseContent!, serializerOptions);
            if (filesData == null || filesData.Count <= 0)
            {
                await LogAsync("[ERROR] No se encontraron actualizaciones disponibles.");
                return "No se encontraron actualizaciones disponibles.";
            }

            // Only the first record is considered; any further entries are ignored.
            var fileData = filesData[0];
            if (string.IsNullOrWhiteSpace(fileData.Version))
            {
                await LogAsync("[ERROR] La version remota es invalida.");
                return "La version remota es invalida.";
            }

            if (fileData.Enabled != 1)
            {
                await LogAsync("[ERROR] La version remota se encuentra deshabilitada.");
                return "La version remota se encuentra deshabilitada.";
            }

            var versionLocal = serviceVersionInfo.FilePrivatePart;
            var versionRemoteParts = fileData.Version.Split('.');
            if (!int.TryParse(versionRemoteParts[^1], out var versionRemote))
            {
                await LogAsync($"[ERROR] La version remota no tiene un formato valido: {fileData.Version}");
                return $"La version remota no tiene un formato valido: {fileData.Version}";
            }

            await LogAsync($"[INFO] versionLocal: {versionLocal} versionRemote: {versionRemote}");

            // Both startup branches return, so a startup check never reaches the download; outside
            // startup, force bypasses the "already latest" return.
            if (startup)
            {
                if (versionRemote <= versionLocal)
                {
                    await LogAsync($"[INFO] Tiene la ultima version: v{fileData.Version}");
                    return $"Tiene la ultima version: v{fileData.Version}";
                }

                await LogAsync($"[INFO] Nueva version disponible: {fileData.Version}");
                return $"Nueva version disponible: {fileData.Version}";
            }
            else if (!force && versionRemote <= versionLocal)
            {
                await LogAsync($"[INFO] Tiene la ultima version: v{fileData.Version}");
                return $"Tiene la ultima version: v{fileData.Version}";
            }

            if (string.IsNullOrWhiteSpace(fileData.Url))
            {
                await LogAsync("[ERROR] La actualizacion no incluye una URL de descarga.");
                return "La actualizacion no incluye una URL de descarga.";
            }

            // Installers go to an "Updater" folder beside the base directory, which is a different
            // folder from Bin\Updater where the updater executable is looked up.
            var downloadDirectory = GetUpdaterExeRootDirectory();
            Directory.CreateDirectory(downloadDirectory);

            // If the server omits FileName, the installer is saved as, for example, "57.exe". Any
            // existing file of that name is overwritten, because DownloadFileAsync opens it with
            // FileMode.Create.
            fileData.FileName ??= $"{versionRemote}.exe";
            var downloadedFilePath = Path.Combine(downloadDirectory, fileData.FileName);
            await LogAsync($"[INFO] fileData.Url: {fileData.Url} downloadedFilePath: {downloadedFilePath}");
            await DownloadFileAsync(fileData.Url, downloadedFilePath).ConfigureAwait(false);
            await LogAsync($"[INFO] Archivo descargado {downloadedFilePath}");

            // These installer switches reach the updater wrapped in its /a: argument, not as
            // arguments of the installer itself.
            if (!await StartUpdaterProcess(downloadedFilePath, "/VERYSILENT /SUPPRESSMSGBOXES /FORCECLOSEAPPLICATIONS /NORESTART"))
            {
                await LogAsync($"[ERROR] al actualizar a version v{fileData.Version}");
                return $"Error al actualizar a version v{fileData.Version}";
            }

            await LogAsync($"[INFO] Actualizando a version v{fileData.Version}");
            return $"Actualizando a version v{fileData.Version}";
        }
        catch (Exception ex)
        {
            await LogAsync($"[ERROR] al revisar version: {ex.Message}");
            return $"Error al revisar version: {ex.Message}";
        }
    }

    /// <summary>
    /// Adds x-client and x-site headers and three User-Agent entries: the target framework version,
    /// the assembly name with its file version, and a parenthesized comment holding the update API
    /// URL. The caller owns and disposes the returned response.
    /// </summary>
    private static async Task<HttpResponseMessage> SendUpdateRequestAsync(string apiUrl, int client, int site, string updateApiUrl)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, apiUrl);
        request.Headers.Add("x-client", client.ToString());
        request.Headers.Add("x-site", site.ToString());
        var netVersion = "N/A";
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var targetFramework = assembly.GetCustomAttribute<System.Runtime.Versioning.TargetFrameworkAttribute>();
        // A framework name such as ".NETCoreApp,Version=v8.0" yields "v8.0"; a name without '='
        // keeps "N/A".
        if (targetFramework != null && targetFramework.FrameworkName?.Contains('=') == true)
        {
            netVersion = targetFramework.FrameworkName.Split('=')[1];
        }

        var applicationName = assembly.GetName().Name ?? "UnknownApp";
        var location = assembly.Location;
        var assemblyVersionStr = assembly.GetName().Version?.ToString() ?? "1.0.0";
        var applicationVersion = assemblyVersionStr;

        // Location can be empty, and then the assembly version string stands in for the file
        // version.
        if (!string.IsNullOrWhiteSpace(location))
        {
            var vInfo = FileVersionInfo.GetVersionInfo(location);
            applicationVersion = vInfo.FileVersion ?? assemblyVersionStr;
        }

        request.Headers.UserAgent.Add(new ProductInfoHeaderValue(".NET", netVersion));
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue(applicationName, applicationVersion));
        // The single-string constructor builds a User-Agent comment, which has to be enclosed in
        // parentheses.
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue($"(+{updateApiUrl})"));

        return await HttpClient.SendAsync(request).ConfigureAwait(false);
    }

    private static string BuildFilesUrl(
        string baseUrl,
        string systemApp,
        string version,
        int? client,
        int? site,
        string clientName)
    {
        var segments = new List<string> { "files", systemApp };
        if (!string.IsNullOrWhiteSpace(version) && client.HasValue && site.HasValue)
        {
            segments.Add(version);
            segments.Add(client.Value.ToString());
            segments.Add(site.Value.ToString());
        }

        var path = string.Join("/", segments.Select(Uri.EscapeDataString));
        // The trailing slash makes the relative path append to the base; without it, a base ending
        // in ".../api" would have "api" replaced by "files".
        var normalizedBaseUrl = baseUrl.TrimEnd('/') + "/";
        var endpointUri = new Uri(new Uri(normalizedBaseUrl), path);
        if (!string.IsNullOrWhiteSpace(clientName))
        {
            var builder = new UriBuilder(endpointUri)
            {
                Query = "clientName=" + Uri.EscapeDataString(clientName)
            };
            return builder.Uri.ToString();
        }

        return endpointUri.ToString();
    }

    private static async Task DownloadFileAsync(string fileUrl, string destinationPath)
    {
        // Reading headers first lets the body stream to disk without buffering the whole installer
        // in memory. A non-success status throws, and CheckUpdate's outer catch turns that into
        // its error message.
        using var response = await HttpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
        await stream.CopyToAsync(fileStream).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when either the installer or the updater executable is missing. Otherwise it
    /// starts the updater with the installer path, the installer switches and this process's name,
    /// each as a quoted argument, and returns true without waiting for the updater to finish.
    /// </summary>
    private async Task<bool> StartUpdaterProcess(string installerPath, string arguments)
    {
        await LogAsync($"[INFO] Ruta Instalador: {installerPath}");
        if (!File.Exists(installerPath))
        {
            return false;
        }

        var updaterPath = Path.Combine(GetUpdaterRootDirectory(), UpdaterExecutableName);
        await LogAsync($"[INFO] Ruta Updater: {updaterPath}");
        if (!File.Exists(updaterPath))
        {
            return false;
        }

        var currentProcessName = Process.GetCurrentProcess().ProcessName;
        var updaterArguments = $"\"/i:{installerPath}\" \"/a:{arguments}\" \"/p:{currentProcessName}\"";
        // The "runas" verb asks for elevation, and it takes effect only because UseShellExecute is
        // true.
        using var updaterProcess = Process.Start(new ProcessStartInfo
        {
            FileName = updaterPath,
            WorkingDirectory = Path.GetDirectoryName(updaterPath),
            Arguments = updaterArguments,
            UseShellExecute = true,
            Verb = OperatingSystem.IsWindows() ? "runas" : string.Empty,
            WindowStyle = ProcessWindowStyle.Minimized
        });

        return true;
    }

    private static string GetServiceExecutablePath()
    {
        // The service executable is expected in a Bin folder one level above the monitor's base
        // directory.
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Bin", ServiceExecutableName));
    }

    private static string GetUpdaterRootDirectory()
    {
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", @"Bin\Updater"));
    }

    private static string GetUpdaterExeRootDirectory()
    {
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Updater"));
    }

    private static int ParseIntegerOrDefault(string? value, int fallbackValue)
    {
        return int.TryParse(value, out var parsedValue) ? parsedValue : fallbackValue;
    }

    /// <summary>
    /// Creates the directory on demand. Once the log exceeds 10 MB, it moves the log to ".bak",
    /// replacing any earlier backup, so at most one backup exists. Every failure is swallowed, so
    /// logging can never change the result CheckUpdate returns.
    /// </summary>
    private async Task LogAsync(string message)
    {
        try
        {
            var directory = Path.GetDirectoryName(_logFilePath);
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (File.Exists(_logFilePath) && new FileInfo(_logFilePath).Length > 10 * 1024 * 1024)
            {
                File.Move(_logFilePath, _logFilePath + ".bak", true);
            }

            var logLine = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}{Environment.NewLine}";
            await File.AppendAllTextAsync(_logFilePath, logLine).ConfigureAwait(false);
        }
        catch
        {
            // Ignore log persistence failures
        }
    }
}
