namespace HuntVoidWatcher;

internal interface ISpreadsheetClient
{
    /// <summary>
    /// Throws on any failure; HttpRequestException and timeouts are the transient ones the caller
    /// retries.
    /// </summary>
    Task UpsertPresenceAsync(SpreadsheetPresenceRecord record, CancellationToken cancellationToken);
}
