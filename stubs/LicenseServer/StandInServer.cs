// Stand-in for the vendor's shop API, for runs on this machine only (loopback). Licence activation is
// always rejected and the trial start it reports lies so far back that no trial is left. News come
// from a JSON file, read on every request: an array of records with id, published_at, updated_at and
// title_/message_/content_ per language (de, fr, en, it); a file that cannot be read answers 500.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LicenseServer;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _newsFile;

    public StandInServer(string? newsFile = null, int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        _newsFile = newsFile;
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            int status;
            JsonNode? body;
            try { (status, body) = Answer(context.Request.HttpMethod, context.Request.Url!.AbsolutePath.Trim('/')); }
            catch (Exception ex) { (status, body) = (500, new JsonObject { ["error"] = ex.Message }); }
            var bytes = Encoding.UTF8.GetBytes(body?.ToJsonString() ?? string.Empty);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int Status, JsonNode? Body) Answer(string method, string path)
    {
        if (method == "POST" && path == "api/license/activate")
            return (200, new JsonObject { ["status"] = "rejected", ["reason"] = "InvalidOrUnknown" });
        if (method == "POST" && path == "api/trial/start")
            return (200, new JsonObject { ["trial_start_utc"] = "1970-01-01T00:00:00Z", ["registered_now"] = false });
        if (method != "GET")
            return (405, null);

        var news = _newsFile is null ? [] : JsonNode.Parse(File.ReadAllText(_newsFile))!.AsArray();
        if (path == "api/news")
            return (200, new JsonArray(news.Select(item => Project(item!, "content_", CamelCase)).ToArray()));
        if (path == "api/news/ids")
            return (200, new JsonArray(news.Select(item => item!["id"]!.DeepClone()).ToArray()));

        var item = path.StartsWith("api/news/", StringComparison.Ordinal)
            ? news.FirstOrDefault(entry => entry!["id"]!.ToString() == path["api/news/".Length..])
            : null;
        return item is null ? (404, null) : (200, Project(item, "message_", key => key));
    }

    /// <summary>The list names its fields in camel case and carries the message; the detail keeps snake case and the content.</summary>
    private static JsonObject Project(JsonNode item, string leftOutPrefix, Func<string, string> name)
        => new(item.AsObject()
            .Where(field => !field.Key.StartsWith(leftOutPrefix, StringComparison.Ordinal))
            .Select(field => KeyValuePair.Create(name(field.Key), field.Value?.DeepClone())));

    private static string CamelCase(string key)
        => string.Concat(key.Split('_').Select((part, index) => index == 0 ? part : char.ToUpperInvariant(part[0]) + part[1..]));
}
