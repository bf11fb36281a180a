using HuntVoidWatcher.StandIns;

namespace HuntVoidWatcher.Tests;

/// <summary>Polls for what the plug-in's background sends make true, failing after a short timeout.</summary>
internal static class Wait
{
    public static void Eventually(Func<bool> condition, double seconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"Condition not met within {seconds} s.");
            Thread.Sleep(50);
        }
    }
}

/// <summary>The stand-in server on a free port, printing nothing.</summary>
internal static class QuietServer
{
    public static StandInServer Start()
    {
        var server = StandInServer.Start();
        server.Log = TextWriter.Null;
        return server;
    }
}
