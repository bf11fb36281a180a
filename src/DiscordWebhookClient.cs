using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HuntVoidWatcher;

/// <summary>
/// Thin client for Discord webhooks. A failed send, edit or delete throws an HttpRequestException
/// that keeps the status code, so callers can tell a deleted message (404) from other errors.
/// </summary>
internal sealed class DiscordWebhookClient
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public Task SendMessageAsync(string webhookUrl, string content, object[]? embeds = null, string? username = null)
        => SendAsync(webhookUrl, content, embeds, username, null, null, wait: false, CancellationToken.None);

    public async Task<string> SendMessageAndGetMessageIdAsync(string webhookUrl, string content, object[]? embeds = null, string? username = null)
    {
        var snapshot = await SendAsync(webhookUrl, content, embeds, username, null, null, wait: true, CancellationToken.None);
        return snapshot.MessageId ?? string.Empty;
    }

    public Task SendMessageWithFileAsync(
        string webhookUrl,
        string content,
        string filePath,
        string fileName,
        object[]? embeds = null,
        string? username = null)
        => SendAsync(webhookUrl, content, embeds, username, filePath, fileName, wait: false, CancellationToken.None);

    public Task SendMessageWithFileAsync(
        string webhookUrl,
        string content,
        string filePath,
        string fileName,
        CancellationToken cancellationToken)
        => SendAsync(webhookUrl, content, null, null, filePath, fileName, wait: false, cancellationToken);

    public async Task<string> SendMessageWithFileAndGetMessageIdAsync(
        string webhookUrl,
        string content,
        string filePath,
        string fileName,
        object[]? embeds = null,
        string? username = null)
    {
        var snapshot = await SendAsync(webhookUrl, content, embeds, username, filePath, fileName, wait: true, CancellationToken.None);
        return snapshot.MessageId ?? string.Empty;
    }

    public async Task<WebhookSendResult> SendMessageWithFileAndGetResultAsync(
        string webhookUrl,
        string content,
        string filePath,
        string fileName,
        object[]? embeds = null,
        string? username = null)
    {
        var snapshot = await SendAsync(webhookUrl, content, embeds, username, filePath, fileName, wait: true, CancellationToken.None);
        return new WebhookSendResult(snapshot.MessageId, snapshot.FirstAttachmentUrl);
    }

    /// <summary>
    /// Null embeds leave the message's embeds untouched; a given array replaces them all.
    /// </summary>
    public async Task EditMessageAsync(string webhookUrl, string messageId, string content, object[]? embeds = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Patch, BuildMessageUrl(webhookUrl, messageId))
        {
            Content = CreateJsonContent(new { content, embeds }),
        };
        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "edit");
    }

    public async Task DeleteMessageAsync(string webhookUrl, string messageId)
    {
        using var response = await _httpClient.DeleteAsync(BuildMessageUrl(webhookUrl, messageId));
        await EnsureSuccessAsync(response, "delete");
    }

    /// <summary>
    /// Never throws and never returns null: any failure gives WebhookMessageSnapshot.Empty.
    /// </summary>
    public async Task<WebhookMessageSnapshot> TryGetMessageSnapshotAsync(string webhookUrl, string messageId)
    {
        try
        {
            using var response = await _httpClient.GetAsync(BuildMessageUrl(webhookUrl, messageId));
            await EnsureSuccessAsync(response, "get");
            return ParseMessage(await response.Content.ReadAsStringAsync());
        }
        catch
        {
            return WebhookMessageSnapshot.Empty;
        }
    }

    public async Task<string?> TryGetFirstAttachmentUrlAsync(string webhookUrl, string messageId)
        => (await TryGetMessageSnapshotAsync(webhookUrl, messageId)).FirstAttachmentUrl;

    /// <summary>
    /// Without wait the execute call returns no body, so the snapshot is empty; with a file the
    /// payload goes in "payload_json" and the file in "files[0]", which lets embeds refer to it as
    /// attachment://fileName.
    /// </summary>
    private async Task<WebhookMessageSnapshot> SendAsync(
        string webhookUrl,
        string content,
        object[]? embeds,
        string? username,
        string? filePath,
        string? fileName,
        bool wait,
        CancellationToken cancellationToken)
    {
        using var payload = CreateJsonContent(new
        {
            content,
            embeds,
            username = string.IsNullOrWhiteSpace(username) ? null : username,
        });
        var url = wait ? AppendQuery(webhookUrl.Trim(), "wait=true") : webhookUrl.Trim();

        HttpResponseMessage response;
        if (filePath is null)
        {
            response = await _httpClient.PostAsync(url, payload, cancellationToken);
        }
        else
        {
            await using var file = File.OpenRead(filePath);
            using var form = new MultipartFormDataContent();
            form.Add(payload, "payload_json");
            form.Add(new StreamContent(file), "files[0]", string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(filePath) : fileName);
            response = await _httpClient.PostAsync(url, form, cancellationToken);
        }

        using (response)
        {
            await EnsureSuccessAsync(response, "send");
            return wait
                ? ParseMessage(await response.Content.ReadAsStringAsync(cancellationToken))
                : WebhookMessageSnapshot.Empty;
        }
    }

    private static StringContent CreateJsonContent(object value)
        => new(JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8, "application/json");

    /// <summary>
    /// A query already on the webhook URL (e.g. ?thread_id=) is kept after the new path segment.
    /// </summary>
    private static string BuildMessageUrl(string webhookUrl, string messageId)
    {
        var url = webhookUrl.Trim();
        var queryStart = url.IndexOf('?');
        var path = queryStart < 0 ? url : url[..queryStart];
        var query = queryStart < 0 ? string.Empty : url[queryStart..];
        return $"{path.TrimEnd('/')}/messages/{Uri.EscapeDataString(messageId)}{query}";
    }

    private static string AppendQuery(string url, string query)
        => url + (url.Contains('?') ? "&" : "?") + query;

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string operation)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync();
        if (body.Length > 300)
        {
            body = body[..300];
        }

        throw new HttpRequestException(
            $"Discord webhook {operation} failed: {(int)response.StatusCode} {response.ReasonPhrase} {body}".TrimEnd(),
            null,
            response.StatusCode);
    }

    /// <summary>
    /// A body that is not JSON gives the empty snapshot rather than failing a send that went out.
    /// </summary>
    private static WebhookMessageSnapshot ParseMessage(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var firstAttachment = FirstOf(root, "attachments");
            var firstEmbedImage = FirstOf(root, "embeds") is { } embed && embed.TryGetProperty("image", out var image)
                ? image
                : (JsonElement?)null;

            return new WebhookMessageSnapshot(
                GetString(root, "id"),
                firstAttachment is { } attachment ? GetString(attachment, "url") : null,
                firstEmbedImage is { } embedImage ? GetString(embedImage, "url") : null,
                firstEmbedImage is { } proxyImage ? GetString(proxyImage, "proxy_url") : null);
        }
        catch (JsonException)
        {
            return WebhookMessageSnapshot.Empty;
        }
    }

    private static JsonElement? FirstOf(JsonElement element, string arrayName)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(arrayName, out var array) &&
           array.ValueKind == JsonValueKind.Array &&
           array.GetArrayLength() > 0
            ? array[0]
            : null;

    private static string? GetString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
