using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Frija.Tests;

/// <summary>
/// Starts the stats database stand-in on a free loopback port and points Frija at it and at a
/// temporary data folder before any Frija class is touched.
/// </summary>
static class StandIn
{
    private static readonly HttpClient client = new();
    private static string url = "";
    private static int port;
    private static HttpListener listener = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener = StatsDb.Program.Start(port);
        url = $"http://127.0.0.1:{port}/";
        Environment.SetEnvironmentVariable("FRIJA_STATS_URL", url);
        // GetFolderPath answers "" for a folder that does not exist.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("frija").CreateSubdirectory("data").FullName);
    }

    public static Task Patch(string path, string json) =>
        client.PatchAsync(url + path + ".json", new StringContent(json));

    /// <summary>Runs call with the stats database stopped, as on a machine that is offline.</summary>
    public static async Task Offline(Func<Task> call)
    {
        listener.Stop();
        try
        {
            await call();
        }
        finally
        {
            listener = StatsDb.Program.Start(port);
        }
    }

    /// <summary>ReadSetting does not wait for its FirebaseDB.put, so its effect is read until it shows.</summary>
    public static async Task<string> ReadUntil(string path, Func<string, bool> done)
    {
        string value = await FirebaseDB.get(path);
        for (int i = 0; i < 50 && !done(value); i++)
        {
            await Task.Delay(100);
            value = await FirebaseDB.get(path);
        }
        return value;
    }
}
