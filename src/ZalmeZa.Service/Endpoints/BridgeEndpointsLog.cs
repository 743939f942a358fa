namespace ZalmeZa.Service.Endpoints;

/// <summary>
/// Categoría de log de los endpoints /bridge.
/// </summary>
public class BridgeEndpointsLog
{
}
