/*
 * Declares the messaging API client. It has one send method per request version, each returning a
 * tuple of success flag, error message and parsed response, and one payload factory per version.
 */
using System.Net.Http.Json;
using ZalmeZa.Service.Domain;

namespace ZalmeZa.Service.Services;

public interface IMessagingApiClient
{
    Task<(bool Success, string? ErrorMessage, MessagingResponse? Response)> SendAsync(
        MessagingRequest request,
        string? file = null,
        bool useMock = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The version argument defaults to 2.
    /// </summary>
    Task<(bool Success, string? ErrorMessage, MessagingResponse? Response)> SendAsyncv2(
        MessagingRequestv2 request,
        string? file = null,
        bool useMock = false,
        int version = 2,
        CancellationToken cancellationToken = default);

    MessagingRequest CreatePayload(string to, string text, string subject);

    MessagingRequestv2 CreatePayloadv2(string to, string email, string folio, string from);
}
