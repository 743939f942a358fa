/*
 * Declares the JSON request and response shapes exchanged with the messaging API. System.Text.Json
 * attributes fix the wire names, whatever the C# property names are. The first request version
 * carries restaurant, RFC, message type and note. The second carries folio, phone and email. Both
 * carry the destination number, a Base64 PDF and Twilio credentials. The response reports success,
 * a code, Twilio status or error details, and the names of missing fields.
 */
using System.Text.Json.Serialization;

namespace ZalmeZa.Service.Domain;

public class MessagingRequest
{
    [JsonPropertyName("restaurantName")]
    public string RestaurantName { get; set; } = string.Empty;
    
    [JsonPropertyName("rfc")]
    public string Rfc { get; set; } = string.Empty;
    
    [JsonPropertyName("messageType")]
    public string? MessageType { get; set; }
    
    [JsonPropertyName("destinationNumber")]
    public string DestinationNumber { get; set; } = string.Empty;
    
    [JsonPropertyName("note")]
    public string? Note { get; set; }
    
    /// <summary>
    /// Non-nullable strings start empty, so a field missing from the JSON deserializes to an empty
    /// string instead of null.
    /// </summary>
    [JsonPropertyName("base64PDF")]
    public string Base64Pdf { get; set; } = string.Empty;
    
    [JsonPropertyName("twilioAuthToken")]
    public string TwilioAuthToken { get; set; } = string.Empty;
    
    [JsonPropertyName("twilioSID")]
    public string TwilioSid { get; set; } = string.Empty;
    
    [JsonPropertyName("twilioPhone")]
    public string TwilioPhone { get; set; } = string.Empty;
}

public class MessagingRequestv2
{
    [JsonPropertyName("folio")]
    public string? Folio { get; set; }
    
    /// <summary>
    /// The property is named Phone in code but is written and read as "numero" in JSON.
    /// </summary>
    [JsonPropertyName("numero")]
    public string? Phone { get; set; }
    
    [JsonPropertyName("destinationNumber")]
    public string DestinationNumber { get; set; } = string.Empty;
    
    [JsonPropertyName("correoElectronico")]
    public string Email { get; set; } = string.Empty;
    
    [JsonPropertyName("base64PDF")]
    public string Base64Pdf { get; set; } = string.Empty;
    
    [JsonPropertyName("twilioAuthToken")]
    public string TwilioAuthToken { get; set; } = string.Empty;
    
    [JsonPropertyName("twilioSID")]
    public string TwilioSid { get; set; } = string.Empty;
    
    [JsonPropertyName("twilioPhone")]
    public string TwilioPhone { get; set; } = string.Empty;
}

public class MessagingResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
    
    [JsonPropertyName("code")]
    public int Code { get; set; }
    
    [JsonPropertyName("message")]
    public string? Message { get; set; }
    
    [JsonPropertyName("twilioSid")]
    public string? TwilioSid { get; set; }
    
    [JsonPropertyName("twilioStatus")]
    public string? TwilioStatus { get; set; }
    
    [JsonPropertyName("twilioErrorCode")]
    public int? TwilioErrorCode { get; set; }
    
    [JsonPropertyName("twilioErrorType")]
    public string? TwilioErrorType { get; set; }
    
    [JsonPropertyName("twilioErrorMessage")]
    public string? TwilioErrorMessage { get; set; }
    
    /// <summary>
    /// The list starts empty, so when the JSON omits the field, callers can read it without a null
    /// check.
    /// </summary>
    [JsonPropertyName("missingFields")]
    public List<string> MissingFields { get; set; } = new();
}
