// Stand-in for the hunt-tracker site the plug-in reads its hunt-mark lists from (HuntNameSourceBaseUrl): an index
// page naming its main script, and that script (stubs/Server/hunt-marks.js), under /faloop/.
using System.Security.Cryptography;
using System.Text;

namespace HuntVoidWatcher.StandIns;

public sealed partial class StandInServer
{
    private string _huntScript = string.Empty;
    private string _huntScriptName = string.Empty;

    /// <summary>The base address to set as HuntNameSourceBaseUrl, e.g. <c>http://127.0.0.1:5123/faloop/</c>.</summary>
    public string HuntSiteUrl => BaseUrl + "/faloop/";

    private void LoadHuntSite(string root)
    {
        _huntScript = File.ReadAllText(Path.Combine(root, "stubs", "Server", "hunt-marks.js"));
        _huntScriptName = $"main.{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(_huntScript)))[..16]}.js";
    }

    private Reply? RouteHuntSite(string method, string path)
    {
        if (method != "GET" || !path.StartsWith("/faloop", StringComparison.Ordinal))
        {
            return null;
        }

        if (path is "/faloop" or "/faloop/")
        {
            var page = $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Hunts</title><script src=\"{_huntScriptName}\" type=\"module\"></script></head><body><div id=\"root\"></div></body></html>";
            return new Reply(200, "hunt site index", Encoding.UTF8.GetBytes(page), "text/html; charset=utf-8");
        }

        return path == "/faloop/" + _huntScriptName
            ? new Reply(200, "hunt site " + _huntScriptName, Encoding.UTF8.GetBytes(_huntScript), "text/javascript; charset=utf-8")
            : new Reply(404, "hunt site: not found", Encoding.UTF8.GetBytes("Not Found"), "text/plain");
    }
}
