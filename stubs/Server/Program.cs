// Stand-in for Discord's webhook API and the Google Apps Script web app, for local runs and tests: console host.
using HuntVoidWatcher.StandIns;

var port = 0;
var index = Array.IndexOf(args, "--port");
if (index >= 0 && (index + 1 >= args.Length || !int.TryParse(args[index + 1], out port)))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/Server -- [--port N]");
    return 2;
}

using var server = StandInServer.Start(port);
Console.WriteLine($"Stand-in server listening on {server.BaseUrl}");
Console.WriteLine("Use these in the plug-in settings:");
// Any id and token are accepted here, unlike Discord.
Console.WriteLine($"  Discord webhook URL (any id/token): {server.BaseUrl}/api/webhooks/100000000000000001/local-token");
Console.WriteLine($"  Apps Script web app URL (presence): {server.BaseUrl}/macros/s/presence/exec");
Console.WriteLine($"  Apps Script permission URL:         {server.BaseUrl}/macros/s/permission/exec");
Console.WriteLine($"  Hunt-mark lists (HuntNameSourceBaseUrl): {server.HuntSiteUrl}");
Console.WriteLine("  Spreadsheet ID: any text, e.g. local-sheet (S-mob progress sheets from smob-progress.csv are added to each).");
Console.WriteLine("Press Ctrl+C or close stdin to stop.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
_ = Task.Run(() =>
{
    while (Console.In.ReadLine() != null)
    {
    }

    stop.TrySetResult();
});
await stop.Task;
return 0;
