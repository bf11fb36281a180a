namespace HuntVoidWatcher;

/// <summary>
/// What a webhook message read back shows of its images; every field is null when unknown, and
/// Empty stands for a message that could not be read.
/// </summary>
internal sealed record WebhookMessageSnapshot(
    string? MessageId,
    string? FirstAttachmentUrl,
    string? FirstEmbedImageUrl,
    string? FirstEmbedProxyImageUrl)
{
    public static WebhookMessageSnapshot Empty { get; } = new(null, null, null, null);
}
