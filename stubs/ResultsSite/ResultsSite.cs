/*
 * Stand-in for the results website, which can't be had here: a small local server with the
 * device connection and run upload that the app calls. Connections and runs live in memory.
 *   POST /api/device               → id, secret, verification_url, code
 *   GET  /connect?code=…           → approval page; POST /connect (code=…) approves
 *   POST /api/device/{id}          {secret} → status: pending | approved
 *   POST /api/runs                 Bearer secret of an approved connection, result JSON → url
 *   GET  /runs/{id}                the stored run
 * Start: mono ResultsSite.exe [address], default http://localhost:8765/
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenreTra.ResultsSite;

internal static class Program
{
    sealed class Connection { public string Id = "", Secret = "", Code = ""; public bool Approved; }

    static readonly ConcurrentDictionary<string, Connection> connections = new();
    static readonly ConcurrentDictionary<string, string> runs = new();

    static void Main(string[] args)
    {
        var site = args.Length > 0 ? args[0].TrimEnd('/') + "/" : "http://localhost:8765/";
        var listener = new HttpListener();
        listener.Prefixes.Add(site);
        listener.Start();
        Console.WriteLine("Results site stand-in listening on " + site);
        while (true)
        {
            var context = listener.GetContext();
            try { Handle(context, site); }
            catch (Exception error) { Console.WriteLine(error); }
        }
    }

    static string Fresh(int bytes)
    {
        var data = new byte[bytes];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
        return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
    }

    static void Handle(HttpListenerContext context, string site)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        if (request.HttpMethod == "POST" && path == "/api/device")
        {
            var code = Fresh(2).ToUpperInvariant() + "-" + Fresh(2).ToUpperInvariant();
            var connection = new Connection { Id = Fresh(8), Secret = Fresh(24), Code = code };
            connections[connection.Id] = connection;
            Console.WriteLine("Connection " + code + ": approve at " + site + "connect?code=" + code);
            Json(context, 200, new { id = connection.Id, secret = connection.Secret, verification_url = site + "connect?code=" + code, code });
        }
        else if (request.HttpMethod == "POST" && path.StartsWith("/api/device/"))
        {
            if (!connections.TryGetValue(path.Substring("/api/device/".Length), out var connection)) { Json(context, 404, new { error = "unknown connection" }); return; }
            string? secret = null;
            try { secret = JsonDocument.Parse(body).RootElement.GetProperty("secret").GetString(); } catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { }
            if (secret != connection.Secret) { Json(context, 403, new { error = "wrong secret" }); return; }
            Json(context, 200, new { status = connection.Approved ? "approved" : "pending" });
        }
        else if (path == "/connect")
        {
            var code = request.HttpMethod == "POST" ? ParseForm(body, "code") : request.QueryString["code"] ?? "";
            var connection = connections.Values.FirstOrDefault(c => c.Code == code);
            if (request.HttpMethod == "POST" && connection is not null) connection.Approved = true;
            var text = connection is null ? "No connection has the code " + code + "."
                : connection.Approved ? "Connection " + code + " approved. You can return to the app."
                : "Confirm that the app shows the code " + code + ".<form method=\"post\"><input type=\"hidden\" name=\"code\" value=\"" + WebUtility.HtmlEncode(code) + "\"><button>Approve</button></form>";
            Send(context, connection is null ? 404 : 200, "text/html", "<!doctype html><title>Connect</title><p>" + (connection is null ? WebUtility.HtmlEncode(text) : text) + "</p>");
        }
        else if (request.HttpMethod == "POST" && path == "/api/runs")
        {
            var bearer = request.Headers["Authorization"] ?? "";
            var connection = connections.Values.FirstOrDefault(c => bearer == "Bearer " + c.Secret);
            if (connection is null || !connection.Approved) { Json(context, 401, new { error = "no approved connection" }); return; }
            try { JsonDocument.Parse(body).Dispose(); } catch (JsonException) { Json(context, 400, new { error = "not JSON" }); return; }
            var id = Fresh(6);
            runs[id] = body;
            Console.WriteLine("Run stored at " + site + "runs/" + id);
            Json(context, 201, new { url = site + "runs/" + id });
        }
        else if (request.HttpMethod == "GET" && path.StartsWith("/runs/") && runs.TryGetValue(path.Substring("/runs/".Length), out var run))
            Send(context, 200, "application/json", run);
        else Send(context, 404, "text/plain", "Not found");
    }

    static string ParseForm(string body, string name) =>
        body.Split('&').Select(pair => pair.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2 && pair[0] == name).Select(pair => WebUtility.UrlDecode(pair[1])).FirstOrDefault() ?? "";

    static void Json(HttpListenerContext context, int status, object value) => Send(context, status, "application/json", JsonSerializer.Serialize(value));

    static void Send(HttpListenerContext context, int status, string type, string text)
    {
        var data = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = type + "; charset=utf-8";
        context.Response.ContentLength64 = data.Length;
        context.Response.OutputStream.Write(data, 0, data.Length);
        context.Response.Close();
    }
}
