// Stands in for Microsoft's cloud: Azure AD login (login.microsoftonline.com), Microsoft Graph
// people (graph.microsoft.com), Azure AD Graph users and groups (graph.windows.net) and the
// mobile-module version feed (versions.example).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn;

public static class MicrosoftApis
{
    /// <summary>
    /// The version feed returns the seed's Version string as it stands, whatever the request.
    /// </summary>
    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/versions/api/functions/getmobilemoduleversion", () => Results.Json(s.Seed.Version));
        MapLogin(app, s);

        app.MapGet("/graph/v1.0/users/{upn}/people", (string upn, HttpRequest r) =>
        {
            IEnumerable<JsonObject> people = s.Seed.People.TryGetValue(upn, out var p) ? p : new();
            if (int.TryParse(r.Query["$top"], out var top)) people = people.Take(top);
            return Results.Json(new { value = people });
        });

        MapAad(app.MapGroup("/aad/{tenant}"), s);
    }

    static void MapLogin(WebApplication app, Store s)
    {
        // ADAL's instance discovery: the one host, which is also where tokens are asked for.
        app.MapGet("/login/{tenant}/discovery/instance", () => Results.Json(new JsonObject
        {
            ["tenant_discovery_endpoint"] = $"https://login.microsoftonline.com/{s.Seed.Tenant}/.well-known/openid-configuration",
            ["api-version"] = "1.1",
            ["metadata"] = new JsonArray(new JsonObject
            {
                ["preferred_network"] = "login.microsoftonline.com",
                ["preferred_cache"] = "login.microsoftonline.com",
                ["aliases"] = new JsonArray("login.microsoftonline.com"),
            }),
        }));

        // Only the tenant, the client id and secret, and, for the password grant, the username and
        // password are checked here. The resource is copied into the answer without being checked.
        app.MapPost("/login/{tenant}/oauth2/token", async (string tenant, HttpRequest r) =>
        {
            if (!Store.Same(tenant, s.Seed.Tenant))
                return LoginError(400, "invalid_request", $"Tenant '{tenant}' not found.");
            if (!r.HasFormContentType)
                return LoginError(400, "invalid_request", "The request body must be form-encoded.");
            var f = await r.ReadFormAsync();
            string grant = f["grant_type"], clientId = f["client_id"], resource = f["resource"];
            if (!s.Seed.Clients.Any(c => Store.Same(c.Id, clientId) && c.Secret == f["client_secret"]))
                return LoginError(401, "invalid_client", "Invalid client id or client secret.");
            string subject, kind;
            if (grant == "client_credentials") (subject, kind) = (clientId, "client");
            else if (grant == "password")
            {
                var a = s.Seed.Accounts.FirstOrDefault(a => Store.Same(a.Username, f["username"]) && a.Password == f["password"]);
                if (a == null) return LoginError(400, "invalid_grant", "Invalid username or password.");
                (subject, kind) = (a.Username, "account");
            }
            else return LoginError(400, "unsupported_grant_type", $"Grant type '{grant}' is not supported.");

            // The access token is 24 random bytes written as lowercase hex. Azure AD hands out
            // signed JWTs, so a client that decodes the token will find no claims in it.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            s.Tokens[token] = new Issued(subject, kind, clientId, resource, now + 3599);
            return Results.Json(new Dictionary<string, string>
            {
                ["token_type"] = "Bearer",
                ["expires_in"] = "3599",
                ["ext_expires_in"] = "3599",
                ["expires_on"] = (now + 3599).ToString(),
                ["not_before"] = now.ToString(),
                ["resource"] = resource,
                ["access_token"] = token,
            });
        });
    }

    static IResult LoginError(int status, string error, string description) =>
        Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description }, statusCode: status);

    // Azure AD Graph (api-version=1.6). Directory objects are kept as JSON; answers add objectType and drop links.
    static void MapAad(RouteGroupBuilder g, Store s)
    {
        var users = s.Seed.Directory.Users;
        var groups = s.Seed.Directory.Groups;
        JsonObject FindUser(string id) => users.FirstOrDefault(u => Store.SameId(Str(u, "objectId"), id) || Store.Same(Str(u, "userPrincipalName"), id));
        JsonObject FindGroup(string id) => groups.FirstOrDefault(x => Store.SameId(Str(x, "objectId"), id));
        IResult UserNotFound(string id) => ODataError(404, "Request_ResourceNotFound", $"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");

        g.AddEndpointFilter(async (ctx, next) =>
        {
            var r = ctx.HttpContext.Request;
            var tenant = r.RouteValues["tenant"] as string;
            if (!Store.Same(tenant, s.Seed.Tenant) && !Store.Same(tenant, "myorganization"))
                return ODataError(404, "Request_ResourceNotFound", $"Tenant '{tenant}' not found.");
            // Any non-empty api-version is accepted here, whereas Azure AD Graph rejects versions
            // it does not support.
            if (string.IsNullOrEmpty(r.Query["api-version"]))
                return ODataError(400, "Request_BadRequest", "A supported api-version must be specified.");
            return await next(ctx);
        });

        g.MapGet("/users", (string tenant, HttpRequest r) =>
        {
            var filter = (string)r.Query["$filter"];
            var tests = ParseFilter(filter, "displayName", "userPrincipalName", "mail");
            if (tests == null) return ODataError(400, "Request_UnsupportedQuery", $"Unsupported filter: {filter}");
            var top = int.TryParse(r.Query["$top"], out var t) && t > 0 ? t : 100;
            // $skiptoken is a plain numeric offset here, while Azure AD Graph hands out an opaque
            // token. For example, with top 100 and 250 matches, the first nextLink carries
            // $skiptoken=100.
            var skip = int.TryParse(r.Query["$skiptoken"], out var k) && k > 0 ? k : 0;
            var all = users.Where(u => Matches(u, tests)).ToList();
            var page = Collection(tenant, "User", all.Skip(skip).Take(top), "User");
            if (skip + top < all.Count)
                page["odata.nextLink"] = $"users?$skiptoken={skip + top}" + (string.IsNullOrEmpty(filter) ? "" : "&$filter=" + Uri.EscapeDataString(filter));
            return Results.Json(page);
        });

        g.MapGet("/users/{id}", (string tenant, string id) =>
        {
            var u = FindUser(id);
            if (u == null) return UserNotFound(id);
            var o = Out(u, "User");
            o.Insert(0, "odata.metadata", Meta(tenant, "User") + "/@Element");
            return Results.Json(o);
        });

        g.MapPost("/users", async (string tenant, HttpRequest r) =>
        {
            var body = await ReadObject(r);
            var upn = body == null ? null : Str(body, "userPrincipalName");
            if (string.IsNullOrEmpty(upn)) return ODataError(400, "Request_BadRequest", "A JSON body with userPrincipalName is required.");
            if (FindUser(upn) != null)
                return ODataError(400, "Request_BadRequest", "Another object with the same value for property userPrincipalName already exists.");
            var u = new JsonObject { ["objectId"] = Guid.NewGuid().ToString(), ["mail"] = null, ["otherMails"] = new JsonArray(), ["manager"] = null };
            foreach (var (key, value) in body.ToList()) if (key != "objectId") u[key] = value?.DeepClone();
            users.Add(u);
            var o = Out(u, "User");
            o.Insert(0, "odata.metadata", Meta(tenant, "User") + "/@Element");
            return Results.Json(o, statusCode: 201);
        });

        g.MapMethods("/users/{id}", new[] { "PATCH" }, async (string id, HttpRequest r) =>
        {
            var u = FindUser(id);
            if (u == null) return UserNotFound(id);
            var body = await ReadObject(r);
            if (body == null) return ODataError(400, "Request_BadRequest", "A JSON body is required.");
            var upn = Str(body, "userPrincipalName");
            if (upn != null && FindUser(upn) is { } other && other != u)
                return ODataError(400, "Request_BadRequest", "Another object with the same value for property userPrincipalName already exists.");
            foreach (var (key, value) in body.ToList()) if (key != "objectId") u[key] = value?.DeepClone();
            return Results.NoContent();
        });

        g.MapDelete("/users/{id}", (string id) =>
        {
            var u = FindUser(id);
            if (u == null) return UserNotFound(id);
            var oid = Str(u, "objectId");
            users.Remove(u);
            foreach (var other in users.Where(x => Store.SameId(Str(x, "manager"), oid))) other["manager"] = null;
            foreach (var grp in groups)
                if (grp["members"] is JsonArray m)
                    foreach (var node in m.Where(n => Store.SameId(n?.ToString(), oid)).ToList()) m.Remove(node);
            return Results.NoContent();
        });

        g.MapGet("/users/{id}/directReports", (string tenant, string id) =>
        {
            var u = FindUser(id);
            if (u == null) return UserNotFound(id);
            var reports = users.Where(x => Store.SameId(Str(x, "manager"), Str(u, "objectId")));
            return Results.Json(Collection(tenant, null, reports, "User"));
        });

        g.MapGet("/users/{id}/memberOf", (string tenant, string id) =>
        {
            var u = FindUser(id);
            if (u == null) return UserNotFound(id);
            return Results.Json(Collection(tenant, null, groups.Where(x => HasMember(x, Str(u, "objectId"))), "Group"));
        });

        g.MapGet("/groups", (string tenant, HttpRequest r) =>
        {
            var filter = (string)r.Query["$filter"];
            var tests = ParseFilter(filter, "displayName");
            if (tests == null) return ODataError(400, "Request_UnsupportedQuery", $"Unsupported filter: {filter}");
            return Results.Json(Collection(tenant, "Group", groups.Where(x => Matches(x, tests)), "Group"));
        });

        g.MapGet("/groups/{id}", (string tenant, string id) =>
        {
            var grp = FindGroup(id);
            if (grp == null) return UserNotFound(id);
            var o = Out(grp, "Group");
            o.Insert(0, "odata.metadata", Meta(tenant, "Group") + "/@Element");
            return Results.Json(o);
        });

        g.MapGet("/groups/{id}/members", (string tenant, string id) =>
        {
            var grp = FindGroup(id);
            if (grp == null) return UserNotFound(id);
            var value = new JsonArray();
            foreach (var m in (grp["members"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString()))
            {
                if (FindUserById(users, m) is { } u) value.Add(Out(u, "User"));
                else if (FindGroup(m) is { } sub) value.Add(Out(sub, "Group"));
            }
            return Results.Json(new JsonObject { ["odata.metadata"] = Meta(tenant, null), ["value"] = value });
        });
    }

    static JsonObject FindUserById(List<JsonObject> users, string id) => users.FirstOrDefault(u => Store.SameId(Str(u, "objectId"), id));

    static bool HasMember(JsonObject group, string objectId) =>
        group["members"] is JsonArray m && m.Any(n => Store.SameId(n?.ToString(), objectId));

    // $filter of startswith(field,'text') clauses joined by " or "; null when it is not of that form.
    static readonly Regex Clause = new(@"\G\s*startswith\(\s*(\w+)\s*,\s*'((?:[^']|'')*)'\s*\)\s*(?:(or)\s+|$)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Only startswith clauses joined by "or" are understood, on the named fields. Azure AD Graph
    /// also takes eq and "and", which this stub rejects with 400.
    /// </summary>
    static List<(string Field, string Text)> ParseFilter(string filter, params string[] fields)
    {
        var tests = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(filter)) return tests;
        for (var pos = 0; ;)
        {
            var m = Clause.Match(filter, pos);
            if (!m.Success) return null;
            var field = fields.FirstOrDefault(f => Store.Same(f, m.Groups[1].Value));
            if (field == null) return null;
            tests.Add((field, m.Groups[2].Value.Replace("''", "'")));
            pos = m.Index + m.Length;
            if (!m.Groups[3].Success) return pos == filter.Length ? tests : null;
        }
    }

    static bool Matches(JsonObject o, List<(string Field, string Text)> tests) =>
        tests.Count == 0 || tests.Any(t => Str(o, t.Field)?.StartsWith(t.Text, StringComparison.OrdinalIgnoreCase) == true);

    static string Meta(string tenant, string type) =>
        $"https://graph.windows.net/{tenant}/$metadata#directoryObjects" + (type == null ? "" : "/Microsoft.DirectoryServices." + type);

    static JsonObject Collection(string tenant, string metaType, IEnumerable<JsonObject> items, string type) =>
        new() { ["odata.metadata"] = Meta(tenant, metaType), ["value"] = new JsonArray(items.Select(i => (JsonNode)Out(i, type)).ToArray()) };

    // A directory object as Azure AD Graph answers it: type markers first, links and password left out.
    static JsonObject Out(JsonObject o, string type)
    {
        var r = new JsonObject { ["odata.type"] = "Microsoft.DirectoryServices." + type, ["objectType"] = type };
        foreach (var (key, value) in o)
            if (key is not ("manager" or "members" or "passwordProfile") && !r.ContainsKey(key)) r[key] = value?.DeepClone();
        return r;
    }

    static string Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    // A JSON object body, its top-level names turned to camelCase; null when the body is not an object.
    static async Task<JsonObject> ReadObject(HttpRequest r)
    {
        try
        {
            if (await JsonNode.ParseAsync(r.Body) is not JsonObject o) return null;
            var result = new JsonObject();
            foreach (var (key, value) in o.ToList()) { o.Remove(key); result[char.ToLowerInvariant(key[0]) + key[1..]] = value; }
            return result;
        }
        catch (JsonException) { return null; }
    }

    public static JsonObject ODataErrorBody(string code, string message) => new()
    {
        ["odata.error"] = new JsonObject { ["code"] = code, ["message"] = new JsonObject { ["lang"] = "en", ["value"] = message } },
    };

    static IResult ODataError(int status, string code, string message) => Results.Json(ODataErrorBody(code, message), statusCode: status);
}
