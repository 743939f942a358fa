namespace ZalmeZa.Service.Services;

/// <summary>
/// Estado compartido del procesamiento de notificaciones (pausa/reanudación desde /admin).
/// </summary>
public class ProcessingState
{
    /// <summary>
    /// The notification worker reads this each cycle and, while true, waits five seconds between
    /// checks.
    /// </summary>
    public bool IsPaused { get; set; }
}
