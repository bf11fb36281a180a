// Stand-in for Discord's webhook API and the Google Apps Script web app, for local runs and tests.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HuntVoidWatcher.StandIns;

/// <summary>
/// One local HTTP server (127.0.0.1 only) that answers Discord webhook calls and runs the plug-in's two
/// Apps Script templates, read from src/ConfigurationWindow.cs when it starts.
/// </summary>
public sealed partial class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly object _logGate = new();

    /// <summary>For example <c>http://127.0.0.1:5123</c> (no trailing slash).</summary>
    public string BaseUrl { get; }

    /// <summary>Receives one line per handled request. Set to <see cref="TextWriter.Null"/> to silence it.</summary>
    public TextWriter Log { get; set; } = Console.Out;

    /// <summary>Runs AppsScriptTemplate; answers <c>POST /macros/s/presence/exec</c>.</summary>
    public AppsScriptRunner Presence { get; }

    /// <summary>Runs PermissionAppsScriptTemplate; answers <c>POST /macros/s/permission/exec</c>.</summary>
    public AppsScriptRunner Permission { get; }

    private StandInServer(int port, AppsScriptRunner presence, AppsScriptRunner permission)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        Presence = presence;
        Permission = permission;
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    /// <summary>
    /// Starts the server. <paramref name="port"/> 0 picks a free port. <paramref name="repoRoot"/> is the
    /// folder holding src/ConfigurationWindow.cs (found by walking up from the app and current directories
    /// when null). <paramref name="timeZone"/> is what Session.getScriptTimeZone() returns and the time zone
    /// the scripts' JavaScript Dates use.
    /// </summary>
    public static StandInServer Start(int port = 0, string? repoRoot = null, string timeZone = "Asia/Tokyo")
    {
        var root = repoRoot ?? FindRepoRoot();
        var source = File.ReadAllText(Path.Combine(root, "src", "ConfigurationWindow.cs"));
        var presence = new AppsScriptRunner("presence", ExtractRawString(source, "AppsScriptTemplate"), timeZone);
        var permission = new AppsScriptRunner("permission", ExtractRawString(source, "PermissionAppsScriptTemplate"), timeZone);
        var seedFile = Path.Combine(root, "stubs", "Server", "smob-progress.csv");
        if (File.Exists(seedFile))
        {
            presence.LoadSeedCsv(seedFile);
        }

        var server = new StandInServer(port == 0 ? FreePort() : port, presence, permission);
        server.LoadHuntSite(root);
        server._listener.Start();
        _ = server.AcceptLoopAsync();
        return server;
    }

    public void Dispose() => _listener.Close();

    private static string FindRepoRoot()
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "src", "ConfigurationWindow.cs")))
                {
                    return dir.FullName;
                }
            }
        }

        throw new DirectoryNotFoundException("No folder holding src/ConfigurationWindow.cs above the app or current directory.");
    }

    /// <summary>Returns the value of <c>const string name = """ ... """;</c> with C# raw-literal indentation rules.</summary>
    internal static string ExtractRawString(string csharpSource, string name)
    {
        var match = Regex.Match(
            csharpSource,
            @"const\s+string\s+" + name + @"\s*=\s*""""""[ \t]*\r?\n(?<body>.*?)\r?\n(?<indent>[ \t]*)"""""";",
            RegexOptions.Singleline);
        if (!match.Success)
        {
            throw new InvalidOperationException($"Raw string constant {name} not found in src/ConfigurationWindow.cs.");
        }

        var indent = match.Groups["indent"].Value;
        var lines = match.Groups["body"].Value.Split('\n')
            .Select(line => line.StartsWith(indent, StringComparison.Ordinal) ? line[indent.Length..] : line.TrimStart(' ', '\t'));
        return string.Join("\n", lines);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private sealed record Reply(int Status, string Summary, byte[] Body, string ContentType = "application/json")
    {
        public static Reply Json(int status, JsonNode node, string summary) =>
            new(status, summary, Encoding.UTF8.GetBytes(node.ToJsonString(JsonText)));

        public static Reply Empty(int status, string summary) => new(status, summary, []);
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        Reply reply;
        try
        {
            using var buffer = new MemoryStream();
            await request.InputStream.CopyToAsync(buffer).ConfigureAwait(false);
            reply = Route(request.HttpMethod, path, request.ContentType ?? "", buffer.ToArray(), request.QueryString);
        }
        catch (Exception ex)
        {
            reply = new Reply(500, "stand-in error: " + ex.Message, Encoding.UTF8.GetBytes(ex.ToString()), "text/plain");
        }

        try
        {
            context.Response.StatusCode = reply.Status;
            // HttpListener drops a kept-alive connection after 15 s idle, racing a client that reuses it
            // (Connection reset by peer mid-request): every answer closes its connection instead.
            context.Response.KeepAlive = false;
            if (reply.Body.Length > 0)
            {
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = reply.Body.Length;
                await context.Response.OutputStream.WriteAsync(reply.Body).ConfigureAwait(false);
            }

            context.Response.Close();
        }
        catch (Exception)
        {
            // The client went away; nothing to answer.
        }

        lock (_logGate)
        {
            Log.WriteLine($"{request.HttpMethod} {path} {reply.Summary} -> {reply.Status}");
        }
    }

    /// <summary>
    /// Any id and token match this route, unlike Discord, which rejects an unknown webhook or a
    /// wrong token.
    /// </summary>
    [GeneratedRegex(@"^/api(?:/v\d+)?/webhooks/(?<id>[^/]+)/(?<token>[^/]+)(?:/messages/(?<message>[^/]+))?/?$")]
    private static partial Regex WebhookRoute();

    [GeneratedRegex(@"^/attachments/(?<message>[^/]+)/(?<file>[^/]+)$")]
    private static partial Regex AttachmentRoute();

    [GeneratedRegex(@"^/macros/s/(?<script>presence|permission)/exec/?$")]
    private static partial Regex MacroRoute();

    private Reply Route(string method, string path, string contentType, byte[] body, NameValueCollection query)
    {
        if (RouteHuntSite(method, path) is { } huntSite)
        {
            return huntSite;
        }

        if (WebhookRoute().Match(path) is { Success: true } webhook)
        {
            var id = webhook.Groups["id"].Value;
            var messageId = webhook.Groups["message"].Value;
            var wait = query["wait"] is "true" or "True" or "1";
            return (method, messageId.Length > 0) switch
            {
                ("POST", false) => ExecuteWebhook(id, wait, contentType, body),
                ("GET", true) => GetMessage(id, messageId),
                ("PATCH", true) => EditMessage(id, messageId, contentType, body),
                ("DELETE", true) => DeleteMessage(id, messageId),
                _ => DiscordError(405, "405: Method Not Allowed", 0),
            };
        }

        if (AttachmentRoute().Match(path) is { Success: true } attachment && method == "GET")
        {
            return GetAttachment(attachment.Groups["message"].Value, Uri.UnescapeDataString(attachment.Groups["file"].Value));
        }

        if (MacroRoute().Match(path) is { Success: true } macro && method is "POST" or "GET")
        {
            var runner = macro.Groups["script"].Value == "presence" ? Presence : Permission;
            var function = method == "POST" ? "doPost" : "doGet";
            if (!runner.Defines(function))
            {
                return new Reply(404, $"{runner.Name}: no {function}", Encoding.UTF8.GetBytes($"Script function not found: {function}"), "text/plain");
            }

            var parameters = query.AllKeys.Where(k => k != null).ToDictionary(k => k!, k => query[k] ?? "");
            var text = Encoding.UTF8.GetString(body);
            var (output, mimeType) = runner.Invoke(function, text, contentType, parameters);
            var summary = $"{runner.Name} {OperationOf(text)} => {(output.Length > 120 ? output[..120] + "..." : output)}";
            return new Reply(200, summary, Encoding.UTF8.GetBytes(output), mimeType);
        }

        return DiscordError(404, "404: Not Found", 0);
    }

    private static string OperationOf(string body)
    {
        try
        {
            return JsonNode.Parse(body)?["operation"]?.ToString() ?? "(no operation)";
        }
        catch (Exception)
        {
            return "(not JSON)";
        }
    }
}
