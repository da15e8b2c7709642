using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace OSViewer.Ai;

/// <summary>
/// Builds the services' requests and sends them. The builders return the request they were given,
/// so headers can be chained.
/// </summary>
internal static class AiHttp
{
    public static HttpRequestMessage Header(HttpRequestMessage request, string name, string value)
    {
        request.Headers.TryAddWithoutValidation(name, value);
        return request;
    }

    public static HttpRequestMessage Post(string url, JsonNode payload) => new(HttpMethod.Post, url)
    {
        Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json"),
    };

    public static HttpRequestMessage Get(string url) => new(HttpMethod.Get, url);

    /// <summary>An empty key sends no Authorization header: a self-hosted server usually has none.</summary>
    public static HttpRequestMessage BearerIfAny(HttpRequestMessage request, string apiKey) =>
        apiKey.Length > 0 ? Header(request, "Authorization", "Bearer " + apiKey) : request;

    public static void AddField(MultipartFormDataContent form, string name, string value) =>
        form.Add(new StringContent(value), name);

    public static void AddWav(MultipartFormDataContent form, string name, byte[] wav)
    {
        var file = new ByteArrayContent(wav);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, name, "audio.wav");
    }

    /// <summary>The reply's body; an error status throws <see cref="AiServiceException"/> with the body as its message.</summary>
    public static async Task<string> FetchAsync(HttpClient http, HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new AiServiceException((int)response.StatusCode,
                body.Length > 0 ? body : $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        return body;
    }
}
