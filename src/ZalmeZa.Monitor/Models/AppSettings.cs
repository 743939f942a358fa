namespace ZalmeZa.Monitor.Models;

/// <summary>
/// Configuración del Monitor (línea de comandos o variables de entorno).
/// </summary>
public class AppSettings
{
    public bool IsAutoUpdateEnabled { get; set; } = true;

    public string UpdateScheduleTime { get; set; } = "06:00";

    /// <summary>
    /// Read by the update check; a missing file aborts it with a message.
    /// </summary>
    public string ServiceSettingsPath { get; set; } = @"C:\VireoDocs\Webapi_Messaging\Data\settings.json";
}
