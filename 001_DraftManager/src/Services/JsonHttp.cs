using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraftManager.Services;

/// <summary>A JSON request to one of the outside services, its failures told apart for the message.</summary>
public static class JsonHttp
{
    /// <summary>
    /// Ok with the body for a success; Reached with "HTTP 401 reason" for an error answer; neither,
    /// with the exception's message, when the service can't be reached.
    /// </summary>
    public static async Task<(bool Ok, bool Reached, string? Error, JToken? Body)> SendAsync(
        HttpClient http, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            using var resp = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JToken? body = null;
            try
            {
                body = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
            }
            catch (JsonException)
            {
                // reported by the status below
            }

            return resp.IsSuccessStatusCode
                ? (true, true, null, body)
                : (false, true, $"HTTP {(int)resp.StatusCode} {(string?)(body as JObject)?["error"]}".TrimEnd(), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, false, ex.Message, null);
        }
    }
}
