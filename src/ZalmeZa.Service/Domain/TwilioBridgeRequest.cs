/*
 * Carries the fields of a Twilio bridge request: destination, note, message type, restaurant name
 * and sender phone. It also holds an optional file name, a mode and a delay in milliseconds.
 */
namespace ZalmeZa.Service.Domain;

public class TwilioBridgeRequest
{
    public string DestinationNumber { get; set; } = "";
    public string Note { get; set; } = "";
    public string MessageType { get; set; } = "";
    public string RestaurantName { get; set; } = "";
    public string TwilioPhone { get; set; } = "";
    public string? FileName { get; set; }

    public string? Mode { get; set; }

    public int? DelayMs { get; set; }
}
