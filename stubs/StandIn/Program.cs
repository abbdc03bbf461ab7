// Stands in for the cloud services the DordeVio back end calls: on https://127.0.0.1:443 Azure AD
// login, Microsoft Graph, Azure AD Graph and the version feed (routed by Host header); on
// http://127.0.0.1:5080 the Meldevia platform API. State comes from a JSON seed and stays in memory.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using StandIn;

if (args.Length < 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine($"usage: dotnet run --project stubs/StandIn -- <seed.json> (no seed file at \"{args.FirstOrDefault()}\" from {Directory.GetCurrentDirectory()})");
    return 2;
}
var store = Store.Load(args[0]);
var certDir = FindCertDir();
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "standin.crt"), Path.Combine(certDir, "standin.key"));

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 443, o => o.UseHttps(cert));
    k.Listen(IPAddress.Loopback, 5080);
});
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.ReadCommentHandling = JsonCommentHandling.Skip;
    o.SerializerOptions.AllowTrailingCommas = true;
});
var app = builder.Build();

// One request at a time: handlers need no locks. The path is prefixed with the area it is for
// (login, graph, aad, versions, meldevia), so the routes below can be told apart by host.
var gate = new SemaphoreSlim(1);
app.Use(async (ctx, next) =>
{
    var req = ctx.Request;
    var path = req.Path.Value ?? "/";
    var area = path.StartsWith("/standin/", StringComparison.OrdinalIgnoreCase) ? "standin"
        : !req.IsHttps ? "meldevia"
        : req.Host.Host.ToLowerInvariant() switch
        {
            "login.microsoftonline.com" => "login",
            "graph.microsoft.com" => "graph",
            "graph.windows.net" => "aad",
            "versions.example" => "versions",
            _ => null,
        };
    var token = Bearer(req);
    await gate.WaitAsync();
    try
    {
        store.LogRequest(new RequestEntry(DateTimeOffset.UtcNow, req.Method, req.Host.Value, path, req.QueryString.Value, token != null));
        if (area == null)
            ctx.Response.StatusCode = 404;
        else if (area is "graph" or "aad" or "meldevia" && !store.IsValid(token))
            await Unauthorized(ctx, area);
        else
        {
            ctx.Items["token"] = token;
            if (area != "standin") req.Path = "/" + area + path;
            await next();
        }
    }
    finally { gate.Release(); }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.Method} {req.Scheme}://{req.Host}{path}{req.QueryString} -> {ctx.Response.StatusCode}");
});
app.UseRouting();

app.MapGet("/standin/state", () => Results.Json(store.Snapshot()));
app.MapGet("/standin/requests", () => Results.Json(store.Requests));
MicrosoftApis.Map(app, store);
MeldeviaApi.Map(app, store);

Console.WriteLine($"StandIn: seed {args[0]}, certificate {certDir}; https://127.0.0.1:443 and http://127.0.0.1:5080");
app.Run();
return 0;

// "Authorization: Bearer <token>" with any case of the scheme, else null.
static string Bearer(HttpRequest req)
{
    var h = req.Headers.Authorization.ToString().Trim();
    return h.Length > 7 && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
}

static Task Unauthorized(HttpContext ctx, string area)
{
    ctx.Response.Headers.WWWAuthenticate = "Bearer";
    object body = area == "aad"
        ? MicrosoftApis.ODataErrorBody("Authentication_MissingOrMalformed", "Access Token missing or malformed.")
        : new { message = "Authorization has been denied for this request." };
    ctx.Response.StatusCode = 401;
    return ctx.Response.WriteAsJsonAsync(body);
}

// The PEM files from setup.sh: $STANDIN_CERTS, else .certs beside the project (searched upward
// from the built dll and from the working directory).
static string FindCertDir()
{
    var env = Environment.GetEnvironmentVariable("STANDIN_CERTS");
    if (!string.IsNullOrEmpty(env)) return env;
    foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
    {
        for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
        {
            foreach (var c in new[] { Path.Combine(d.FullName, ".certs"), Path.Combine(d.FullName, "stubs", "StandIn", ".certs") })
                if (File.Exists(Path.Combine(c, "standin.crt"))) return c;
        }
    }
    throw new FileNotFoundException("No stand-in certificate found; run: bash stubs/setup.sh");
}
