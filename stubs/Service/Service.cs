// Stand-in for the ReArena service at service.example and its sign-in, for tests and trying by
// hand: `dotnet run --project stubs/Service -- PORT FEED_FOLDER`. It listens on 127.0.0.1:PORT
// as an HTTPS proxy (HTTPS_PROXY=http://127.0.0.1:PORT) and answers each CONNECT tunnel itself
// as service.example, with the self-signed service.pem (trusted through SSL_CERT_FILE).
using System.IO.Pipelines;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Serialization;

namespace ReArena.Stubs;

public static class Service
{
    public static void Main(string[] args) => Start(int.Parse(args[0]), args[1]).WaitForShutdown();

    private record Match([property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Id, string Status);

    /// Starts serving; FEED is the folder of release-feed files served under /dl/.
    public static WebApplication Start(int port, string feed)
    {
        var cert = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "service.pem"));
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l =>
        {
            l.Use(next => async c => { await AcceptConnect(c.Transport); await next(c); });
            l.UseHttps(cert);
        }));
        var app = builder.Build();

        // Sign-in stand-in: the session cookie names the player.
        var matches = new Dictionary<string, Match>();
        long lastId = 0;
        IResult Api(HttpContext c, Action<string> act)
        {
            if (c.Request.Cookies["session"] is not { Length: > 0 } player)
                return Results.Json(new { error = "not signed in" }, statusCode: 401);
            lock (matches)
            {
                act(player);
                return Results.Json(new { match = matches.GetValueOrDefault(player) });
            }
        }

        app.MapGet("/api/state", (HttpContext c) => Api(c, _ => { }));
        // Two waiting players are matched; a lone one waits.
        app.MapPost("/api/queue", (HttpContext c) => Api(c, p =>
        {
            var other = matches.FirstOrDefault(m => m.Key != p && m.Value.Status == "queued").Key;
            if (other is null) matches[p] = new(null, "queued");
            else matches[p] = matches[other] = new(++lastId, "found");
        }));
        app.MapPost("/api/queue/cancel", (HttpContext c) => Api(c, p => matches.Remove(p)));
        app.MapGet("/dl/{file}", (string file) => Path.Combine(feed, file) is var f && File.Exists(f)
            ? Results.File(f, "application/octet-stream") : Results.NotFound());

        app.Start();
        return app;
    }

    /// Reads the proxy's CONNECT request and answers 200; TLS for service.example follows.
    private static async Task AcceptConnect(IDuplexPipe pipe)
    {
        while (true)
        {
            var read = await pipe.Input.ReadAsync();
            var text = Encoding.ASCII.GetString(read.Buffer);
            var at = text.IndexOf("\r\n\r\n");
            if (at >= 0)
            {
                pipe.Input.AdvanceTo(read.Buffer.GetPosition(at + 4));
                await pipe.Output.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                return;
            }
            if (read.IsCompleted) throw new IOException("no CONNECT request");
            pipe.Input.AdvanceTo(read.Buffer.Start, read.Buffer.End);
        }
    }
}
