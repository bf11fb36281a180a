// Stand-in for Discord's webhook API (execute, get/edit/delete message, attachment files), for local runs and tests.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HuntVoidWatcher.StandIns;

/// <summary>A file uploaded with a webhook message; <see cref="Url"/> is served by the stand-in server.</summary>
public sealed record StoredAttachment(string Id, string FileName, string ContentType, byte[] Bytes, string Url);

/// <summary>A webhook message as the stand-in keeps it. <see cref="EmbedsJson"/> is the embeds array as JSON text,
/// with <c>attachment://name</c> image/thumbnail URLs already resolved.</summary>
public sealed record StoredMessage(
    string Id,
    string WebhookId,
    string ChannelId,
    string? Username,
    string Content,
    string EmbedsJson,
    IReadOnlyList<StoredAttachment> Attachments,
    DateTimeOffset Timestamp,
    DateTimeOffset? EditedTimestamp,
    int EditCount,
    bool Deleted);

public sealed partial class StandInServer
{
    private static readonly DateTimeOffset DiscordEpoch = new(2015, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly object _discordGate = new();
    private readonly List<StoredMessage> _messages = [];
    private readonly Dictionary<string, string> _channelByWebhook = [];
    private static readonly JsonSerializerOptions JsonText = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private ulong _lastSnowflake;

    /// <summary>
    /// Every message received so far, oldest first, optionally only those of one webhook id. Deleted messages
    /// stay in the list with <see cref="StoredMessage.Deleted"/> = true; an edit replaces the entry in place.
    /// </summary>
    public IReadOnlyList<StoredMessage> Messages(string? webhookId = null)
    {
        lock (_discordGate)
        {
            return _messages.Where(m => webhookId == null || m.WebhookId == webhookId).ToList();
        }
    }

    private sealed record IncomingFile(string FileName, byte[] Bytes);

    private Reply ExecuteWebhook(string webhookId, bool wait, string contentType, byte[] body)
    {
        if (ParseBody(contentType, body, out var payload, out var files) is { } invalid)
        {
            return invalid;
        }

        lock (_discordGate)
        {
            var id = NextSnowflake();
            var attachments = MakeAttachments(id, files);
            var content = Text(payload["content"]) ?? "";
            var embeds = payload["embeds"] as JsonArray ?? [];
            // No size limits are checked here. Discord answers 400 for content over 2000
            // characters or more than 10 embeds.
            if (content.Trim().Length == 0 && embeds.Count == 0 && attachments.Count == 0)
            {
                return DiscordError(400, "Cannot send an empty message", 50006);
            }

            if (!_channelByWebhook.TryGetValue(webhookId, out var channelId))
            {
                _channelByWebhook[webhookId] = channelId = NextSnowflake();
            }

            var message = new StoredMessage(id, webhookId, channelId, Text(payload["username"]), content,
                ResolveEmbeds(embeds, attachments), attachments, DateTimeOffset.UtcNow, null, 0, false);
            _messages.Add(message);
            var summary = $"webhook {webhookId} new message {id} {Describe(message)}";
            return wait ? Reply.Json(200, ToJson(message), summary) : Reply.Empty(204, summary);
        }
    }

    private Reply GetMessage(string webhookId, string messageId)
    {
        lock (_discordGate)
        {
            var index = FindMessage(webhookId, messageId);
            return index < 0 ? UnknownMessage() : Reply.Json(200, ToJson(_messages[index]), $"message {messageId}");
        }
    }

    private Reply EditMessage(string webhookId, string messageId, string contentType, byte[] body)
    {
        if (ParseBody(contentType, body, out var payload, out var files) is { } invalid)
        {
            return invalid;
        }

        lock (_discordGate)
        {
            var index = FindMessage(webhookId, messageId);
            if (index < 0)
            {
                return UnknownMessage();
            }

            var old = _messages[index];
            var content = payload.ContainsKey("content") ? Text(payload["content"]) ?? "" : old.Content;
            var embeds = payload.ContainsKey("embeds")
                ? payload["embeds"] as JsonArray ?? []
                : JsonNode.Parse(old.EmbedsJson)!.AsArray();

            // As on Discord: an "attachments" array lists the existing attachments to keep; without it all are kept.
            var attachments = payload["attachments"] is JsonArray keep
                ? old.Attachments.Where(a => keep.Any(k => Text(k?["id"]) == a.Id)).ToList()
                : old.Attachments.ToList();
            attachments.AddRange(MakeAttachments(messageId, files));
            if (content.Trim().Length == 0 && embeds.Count == 0 && attachments.Count == 0)
            {
                return DiscordError(400, "Cannot send an empty message", 50006);
            }

            var updated = old with
            {
                Content = content,
                EmbedsJson = ResolveEmbeds(embeds, attachments),
                Attachments = attachments,
                EditedTimestamp = DateTimeOffset.UtcNow,
                EditCount = old.EditCount + 1,
            };
            _messages[index] = updated;
            return Reply.Json(200, ToJson(updated), $"edit message {messageId} {Describe(updated)}");
        }
    }

    private Reply DeleteMessage(string webhookId, string messageId)
    {
        lock (_discordGate)
        {
            var index = FindMessage(webhookId, messageId);
            if (index < 0)
            {
                return UnknownMessage();
            }

            _messages[index] = _messages[index] with { Deleted = true };
            return Reply.Empty(204, $"delete message {messageId}");
        }
    }

    private Reply GetAttachment(string messageId, string fileName)
    {
        lock (_discordGate)
        {
            var file = _messages.FirstOrDefault(m => m.Id == messageId && !m.Deleted)?.Attachments.LastOrDefault(a => a.FileName == fileName);
            return file == null
                ? DiscordError(404, "404: Not Found", 0)
                : new Reply(200, $"attachment {fileName} ({file.Bytes.Length} bytes)", file.Bytes, file.ContentType);
        }
    }

    private int FindMessage(string webhookId, string messageId) =>
        _messages.FindIndex(m => m.Id == messageId && m.WebhookId == webhookId && !m.Deleted);

    private static Reply UnknownMessage() => DiscordError(404, "Unknown Message", 10008);

    private static Reply DiscordError(int status, string message, int code) =>
        Reply.Json(status, new JsonObject { ["message"] = message, ["code"] = code }, $"error {code} {message}");

    private string NextSnowflake()
    {
        var milliseconds = (ulong)(DateTimeOffset.UtcNow - DiscordEpoch).TotalMilliseconds;
        _lastSnowflake = Math.Max(milliseconds << 22, _lastSnowflake + 1);
        return _lastSnowflake.ToString();
    }

    private List<StoredAttachment> MakeAttachments(string messageId, List<IncomingFile> files) =>
        files.Select(f => new StoredAttachment(NextSnowflake(), f.FileName, ContentTypeOf(f.FileName), f.Bytes,
            $"{BaseUrl}/attachments/{messageId}/{Uri.EscapeDataString(f.FileName)}")).ToList();

    private static string ContentTypeOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".txt" or ".log" => "text/plain; charset=utf-8",
        ".json" => "application/json",
        _ => "application/octet-stream",
    };

    private static string ResolveEmbeds(JsonArray embeds, IReadOnlyList<StoredAttachment> attachments)
    {
        var copy = embeds.DeepClone().AsArray();
        foreach (var embed in copy.OfType<JsonObject>())
        {
            foreach (var media in new[] { embed["image"], embed["thumbnail"] }.OfType<JsonObject>())
            {
                var url = Text(media["url"]);
                var file = url != null && url.StartsWith("attachment://", StringComparison.Ordinal)
                    ? attachments.LastOrDefault(a => a.FileName == url["attachment://".Length..])
                    : null;
                if (file != null)
                {
                    media["url"] = file.Url;
                    media["proxy_url"] = file.Url;
                }
            }
        }

        return copy.ToJsonString(JsonText);
    }

    private static JsonObject ToJson(StoredMessage m) => new()
    {
        ["id"] = m.Id,
        ["type"] = 0,
        ["content"] = m.Content,
        ["channel_id"] = m.ChannelId,
        ["author"] = new JsonObject { ["id"] = m.WebhookId, ["username"] = m.Username ?? "Stand-in Webhook", ["bot"] = true },
        ["embeds"] = JsonNode.Parse(m.EmbedsJson),
        ["attachments"] = new JsonArray(m.Attachments.Select(a => (JsonNode)new JsonObject
        {
            ["id"] = a.Id,
            ["filename"] = a.FileName,
            ["size"] = a.Bytes.Length,
            ["url"] = a.Url,
            ["proxy_url"] = a.Url,
            ["content_type"] = a.ContentType,
        }).ToArray()),
        ["timestamp"] = m.Timestamp.ToString("o"),
        ["edited_timestamp"] = m.EditedTimestamp?.ToString("o"),
        ["webhook_id"] = m.WebhookId,
    };

    private static string Describe(StoredMessage m) =>
        $"\"{(m.Content.Length > 60 ? m.Content[..60] + "..." : m.Content).ReplaceLineEndings(" ")}\" " +
        $"embeds={JsonNode.Parse(m.EmbedsJson)!.AsArray().Count} files={m.Attachments.Count}";

    private static string? Text(JsonNode? node) =>
        node == null ? null : node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();

    /// <summary>Reads a JSON body, or multipart/form-data with a payload_json part plus file parts.</summary>
    private static Reply? ParseBody(string contentType, byte[] body, out JsonObject payload, out List<IncomingFile> files)
    {
        payload = [];
        files = [];
        var json = body.Length == 0 ? "{}" : Encoding.UTF8.GetString(body);
        var fields = new Dictionary<string, string>();
        if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            json = "{}";
            foreach (var (name, fileName, data) in Multipart(contentType, body))
            {
                if (fileName != null)
                {
                    files.Add(new IncomingFile(fileName, data));
                }
                else if (name == "payload_json")
                {
                    json = Encoding.UTF8.GetString(data);
                }
                else if (name is "content" or "username")
                {
                    fields[name] = Encoding.UTF8.GetString(data);
                }
            }
        }

        try
        {
            if (JsonNode.Parse(json) is not JsonObject parsed)
            {
                return DiscordError(400, "The request body contains invalid JSON.", 50109);
            }

            payload = parsed;
            foreach (var (name, value) in fields)
            {
                payload[name] = value;
            }

            return null;
        }
        catch (JsonException)
        {
            return DiscordError(400, "The request body contains invalid JSON.", 50109);
        }
    }

    private static List<(string Name, string? FileName, byte[] Data)> Multipart(string contentType, byte[] body)
    {
        var boundary = HeaderParameter(contentType, "boundary") ?? throw new FormatException("multipart boundary missing");
        var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        var parts = new List<(string, string?, byte[])>();
        var position = body.AsSpan().IndexOf(delimiter);
        while (position >= 0)
        {
            var start = position + delimiter.Length;
            if (start + 1 >= body.Length || (body[start] == '-' && body[start + 1] == '-'))
            {
                break;
            }

            start += 2; // CRLF after the delimiter
            var length = body.AsSpan(start).IndexOf(delimiter);
            if (length < 0)
            {
                break;
            }

            var next = start + length;
            var headerLength = body.AsSpan(start, length).IndexOf("\r\n\r\n"u8);
            if (headerLength >= 0)
            {
                var headers = Encoding.UTF8.GetString(body, start, headerLength).Split("\r\n");
                var disposition = headers.FirstOrDefault(h => h.StartsWith("content-disposition:", StringComparison.OrdinalIgnoreCase)) ?? "";
                var dataStart = start + headerLength + 4;
                var data = body[dataStart..Math.Max(dataStart, next - 2)]; // drop the CRLF before the next delimiter
                var fileName = HeaderParameter(disposition, "filename*") is { } encoded
                    ? Uri.UnescapeDataString(encoded[(encoded.IndexOf("''", StringComparison.Ordinal) + 2)..])
                    : HeaderParameter(disposition, "filename");
                parts.Add((HeaderParameter(disposition, "name") ?? "", fileName, data));
            }

            position = next;
        }

        return parts;
    }

    private static string? HeaderParameter(string header, string name)
    {
        foreach (var piece in header.Split(';').Skip(1))
        {
            var equals = piece.IndexOf('=');
            if (equals > 0 && piece[..equals].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return piece[(equals + 1)..].Trim().Trim('"');
            }
        }

        return null;
    }
}
