namespace HuntVoidWatcher;

/// <summary>
/// Result of a send that waited for the created message; FirstAttachmentUrl is the hosted URL of
/// the uploaded file.
/// </summary>
internal sealed record WebhookSendResult(string? MessageId, string? FirstAttachmentUrl);
