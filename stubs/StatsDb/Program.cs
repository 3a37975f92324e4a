// Stand-in for Frija's stats database, a Firebase Realtime Database that can't be had here. It
// answers the REST calls of FirebaseDB from data kept in memory, on 127.0.0.1 at the given port:
// GET <path>.json reads a node (null when there is none), PATCH merges the sent fields into it,
// POST adds the sent object as a new child and answers with its key.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace StatsDb;

public static class Program
{
    private static readonly JsonObject root = new();

    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]));
        Console.WriteLine($"Stats database stand-in on http://127.0.0.1:{args[0]}/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts listening and answers in the background; the tests call this in their own process.</summary>
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                Answer(await listener.GetContextAsync());
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context)
    {
        string[] names = context.Request.Url!.AbsolutePath.Trim('/').Replace(".json", "")
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
        string reply;
        lock (root)
        {
            if (context.Request.HttpMethod == "GET")
            {
                JsonNode? node = root;
                foreach (string name in names)
                {
                    node = (node as JsonObject)?[name];
                }
                reply = node?.ToJsonString() ?? "null";
            }
            else
            {
                JsonObject node = root;
                foreach (string name in names)
                {
                    node = node[name] as JsonObject ?? (JsonObject)(node[name] = new JsonObject());
                }
                JsonObject sent = JsonNode.Parse(body)!.AsObject();
                if (context.Request.HttpMethod == "POST")
                {
                    string key = Guid.NewGuid().ToString("N");
                    node[key] = sent;
                    reply = new JsonObject { ["name"] = key }.ToJsonString();
                }
                else
                {
                    foreach (var field in sent)
                    {
                        node[field.Key] = field.Value?.DeepClone();
                    }
                    reply = sent.ToJsonString();
                }
            }
        }
        byte[] data = Encoding.UTF8.GetBytes(reply);
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(data);
        context.Response.Close();
    }
}
