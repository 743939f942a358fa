/*
 * Reads the service's settings file into a ServiceSettings object. A missing file yields null
 * instead of an exception. Property names match regardless of case, so camelCase JSON keys fill
 * the PascalCase properties. Nested sections absent from the JSON keep their new() defaults
 * instead of staying null.
 */
using System.Text.Json;

namespace ZalmeZa.Monitor.Models;

/// <summary>
/// Lee el settings.json del servicio ZalmeZa.Service.
/// </summary>
public static class SettingsManager
{
    public static ServiceSettings? LoadServiceSettings(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        return JsonSerializer.Deserialize<ServiceSettings>(
            File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }
}

public class ServiceSettings
{
    public MessagingApiSettings MessagingApi { get; set; } = new();

    public ApiSettings Api { get; set; } = new();
}

public class MessagingApiSettings
{
    public string? Client { get; set; }

    public string? Site { get; set; }

    public string RestaurantName { get; set; } = string.Empty;
}

public class ApiSettings
{
    public string? Url { get; set; }
}
