using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using OSViewer.Core.Domain;
using OSViewer.Core.Net;
using OSViewer.Core.Ports;

namespace OSViewer.Ai;

/// <summary>
/// Makes the client for each step of live subtitles: the vendor the settings name for the step
/// picks the class, and the step's model (else the vendor's default), the vendor's key and, for a
/// self-hosted server, its address go with it.
/// </summary>
public sealed class AiClientFactory(HttpClient http)
{
    private const string OpenAiBase = "https://api.openai.com/v1";
    private const string GrokBase = "https://api.x.ai/v1";
    // Gemini's OpenAI-style endpoint: its own Gemini clients here only send audio.
    private const string GeminiChatBase = "https://generativelanguage.googleapis.com/v1beta/openai";

    // What pasted addresses may end with; the base is what is left.
    private static readonly string[] Endpoints = ["/chat/completions", "/audio/transcriptions", "/models"];

    private readonly ModelCatalog catalog = new(http);

    /// <summary>
    /// The handler for the shared client. Plain http goes only to the home network (loopback
    /// counts): the name is resolved first and the connection is made only to a home address, so
    /// a key never leaves unencrypted.
    /// </summary>
    public static HttpMessageHandler CreateHandler() => new SocketsHttpHandler { ConnectCallback = ConnectAsync };

    private static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var host = context.DnsEndPoint.Host;
        var addresses = IPAddress.TryParse(host, out var literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        // https is covered by TLS wherever it goes.
        if (context.InitialRequestMessage.RequestUri?.Scheme != Uri.UriSchemeHttps)
        {
            addresses = addresses.Where(HomeNetwork.IsHomeNetwork).ToArray();
            if (addresses.Length == 0) throw new AiInsecureConnectionException(host);
        }
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct).ConfigureAwait(false);
            // The stream owns the socket; the catch disposes it when the connect fails.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The OpenAI-style base of a pasted server address: "192.168.0.10:8080" or
    /// "http://192.168.0.10:8080/v1/chat/completions/" both give "http://192.168.0.10:8080/v1".
    /// </summary>
    public static string ApiBase(string serverUrl)
    {
        var url = serverUrl.Trim().TrimEnd('/');
        // Local servers serve plain http, so an address without a scheme is taken as that.
        if (!url.Contains("://", StringComparison.Ordinal)) url = "http://" + url;
        foreach (var end in Endpoints)
            if (url.EndsWith(end, StringComparison.OrdinalIgnoreCase)) { url = url[..^end.Length]; break; }
        // A bare server gets the /v1 the OpenAI-style servers answer on.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.AbsolutePath == "/" ? url + "/v1" : url;
    }

    /// <summary>One step: a client that hears the clip and answers with its translation.</summary>
    public ISpeechTranslator SpeechTranslator(LiveSubtitleSettings settings)
    {
        var vendor = settings.OneStep;
        var model = Or(settings.OneStepModel, vendor.DefaultOneStepModel());
        var key = settings.KeyOf(vendor);
        return vendor switch
        {
            AiVendor.SelfHosted => new ChatSpeechTranslator(http, ApiBase(settings.OneStepUrl), key, model, selfHosted: true),
            AiVendor.OpenAi => new ChatSpeechTranslator(http, OpenAiBase, key, model, selfHosted: false),
            AiVendor.Gemini => new GeminiSpeechTranslator(http, key, model),
            _ => throw new NotSupportedException($"{vendor} cannot translate speech"),
        };
    }

    /// <summary>The first of two steps: a client that writes down what was said.</summary>
    public ISpeechRecognizer Speech(LiveSubtitleSettings settings)
    {
        var vendor = settings.Speech;
        var model = Or(settings.SpeechModel, vendor.DefaultSpeechModel());
        var key = settings.KeyOf(vendor);
        return vendor switch
        {
            // Whisper servers give timed segments; of OpenAI's models only whisper does.
            AiVendor.SelfHosted => new OpenAiSpeech(http, ApiBase(settings.SpeechUrl), key, model, verbose: true),
            AiVendor.OpenAi => new OpenAiSpeech(http, OpenAiBase, key, model,
                verbose: model.Contains("whisper", StringComparison.OrdinalIgnoreCase)),
            AiVendor.Gemini => new GeminiSpeech(http, key, model),
            AiVendor.Grok => new GrokSpeech(http, key, GrokBase),
            _ => throw new NotSupportedException($"{vendor} cannot transcribe"),
        };
    }

    /// <summary>The second of two steps: a client that translates a line of text.</summary>
    public ISubtitleTranslator Translator(LiveSubtitleSettings settings)
    {
        var vendor = settings.Translation;
        var model = Or(settings.TranslationModel, vendor.DefaultTranslationModel());
        var key = settings.KeyOf(vendor);
        return vendor switch
        {
            AiVendor.SelfHosted => new ChatTranslator(http, ApiBase(settings.TranslationUrl), key, model, selfHosted: true),
            AiVendor.OpenAi => new ChatTranslator(http, OpenAiBase, key, model, selfHosted: false, openAi: true),
            AiVendor.Grok => new ChatTranslator(http, GrokBase, key, model, selfHosted: false),
            AiVendor.Gemini => new ChatTranslator(http, GeminiChatBase, key, model, selfHosted: false),
            AiVendor.Claude => new ClaudeTranslator(http, key, model),
            _ => throw new NotSupportedException($"{vendor} cannot translate"),
        };
    }

    /// <summary>The models the vendor's account (or the server at <paramref name="serverUrl"/>) offers for the use.</summary>
    public Task<IReadOnlyList<string>> ModelsAsync(AiVendor vendor, string serverUrl, string apiKey, ModelUse use,
        CancellationToken ct = default) => catalog.ModelsAsync(vendor, serverUrl, apiKey, use, ct);

    private static string Or(string model, string fallback) => model.Length > 0 ? model : fallback;
}
