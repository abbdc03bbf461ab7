// Stands in for the Meldevia platform API (http://127.0.0.1:5080): webhooks, site-collection
// installs, business-app instances, sites and roles, site provisioning, course calendar mails and
// principals.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

public static class MeldeviaApi
{
    public static void Map(WebApplication app, Store s)
    {
        var md = s.Meldevia;
        var m = app.MapGroup("/meldevia/api/meldevia");
        Site FindSite(int id) => md.Sites.FirstOrDefault(x => x.Id == id);
        AppInstance FindInstance(int id) => md.Apps.Values.SelectMany(x => x).FirstOrDefault(i => i.Id == id);

        m.MapGet("/365/webhooks/1/registrations", () => Results.Json(md.Registrations));
        m.MapPost("/365/webhooks/1/registrations", async (HttpRequest r) =>
        {
            var reg = await Body<Registration>(r);
            if (reg == null) return BadRequest("A JSON registration body is required.");
            reg.Id = md.Registrations.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1;
            md.Registrations.Add(reg);
            return Results.Json(reg);
        });
        m.MapGet("/365/webhooks/1/events", () => Results.Json(md.Events));

        m.MapPost("/365/sitecollections/install", (HttpRequest r) =>
        {
            s.Installs.Add(new Install(r.Query["url"], r.Query["processId"], "Installing"));
            return Results.Json(new { });
        });
        m.MapGet("/365/sitecollections/install/status", (HttpRequest r) =>
            s.Installs.LastOrDefault(i => Store.SameId(i.ProcessId, r.Query["processId"])) is { } i
                ? Results.Json(i) : NotFound("No install with that processId."));

        m.MapGet("/businessapp/v2/apps/{appName}/instances", (string appName) =>
            md.Apps.TryGetValue(appName, out var list) || md.Apps.TryGetValue(appName.Replace('+', ' '), out list)
                ? Results.Json(new { instances = list }) : NotFound($"No app '{appName}'."));

        m.MapGet("/businessapp/v2/instances/{instanceId:int}/me/sites", (int instanceId, HttpRequest r) =>
        {
            if (FindInstance(instanceId) == null) return NotFound($"No instance {instanceId}.");
            var all = md.Sites.Where(x => x.Instance?.Id == instanceId).OrderBy(x => x.Id).ToList();
            IEnumerable<Site> page = all.Skip(int.TryParse(r.Query["skip"], out var skip) ? skip : 0);
            if (int.TryParse(r.Query["take"], out var take)) page = page.Take(take);
            return Results.Json(new { sites = page, totalCount = all.Count });
        });

        m.MapGet("/businessapp/v2/sites/{siteId:int}", (int siteId) =>
            FindSite(siteId) is { } site ? Results.Json(site) : NotFound($"No site {siteId}."));

        m.MapPost("/businessapp/v2/instances/{instanceId:int}/sites", async (int instanceId, HttpRequest r) =>
        {
            if (FindInstance(instanceId) == null) return NotFound($"No instance {instanceId}.");
            var body = await Body<JsonNode>(r);
            var typeId = body?["siteTypeId"] is JsonValue v && v.TryGetValue<int>(out var t) ? t : 0;
            var id = md.Sites.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1;
            md.Sites.Add(new Site
            {
                Id = id,
                Name = body?["name"]?.ToString() ?? $"Site {id}",
                Instance = new IdName
                {
                    Id = instanceId,
                    Name = md.Sites.FirstOrDefault(x => x.Instance?.Id == instanceId)?.Instance.Name
                        ?? md.Apps.FirstOrDefault(a => a.Value.Any(i => i.Id == instanceId)).Key,
                },
                SiteType = new IdName { Id = typeId, Name = md.Sites.FirstOrDefault(x => x.SiteType?.Id == typeId)?.SiteType.Name },
                Request = body,
            });
            return Results.Json(new { siteId = id });
        });

        m.MapPost("/businessapp/v2/sites/{siteId:int}/Actions/CreateSharePointSite", async (int siteId, HttpRequest r) =>
        {
            var site = FindSite(siteId);
            if (site == null) return NotFound($"No site {siteId}.");
            var processId = (await Body<JsonNode>(r))?["processId"]?.ToString();
            site.SharePointWebId = Guid.NewGuid().ToString();
            site.SharePointWebUrl = $"{FindInstance(site.Instance?.Id ?? 0)?.Url?.TrimEnd('/')}/{siteId}";
            s.Provisionings.Add(new Provisioning(siteId, processId, 1));
            return Results.Json(new { sharePointWebId = site.SharePointWebId, status = 1, url = site.SharePointWebUrl });
        });
        m.MapGet("/templateManager/SiteProvisioning/status/{processId}", (string processId) =>
            s.Provisionings.LastOrDefault(p => Store.SameId(p.ProcessId, processId)) is { } p
                ? Results.Json(p.Status) : NotFound("No provisioning with that processId."));

        m.MapPost("/businessapp/v2/sites/{siteId:int}/Roles/{roleId:int}/Principals", async (int siteId, int roleId, HttpRequest r) =>
        {
            var role = FindSite(siteId)?.Roles.FirstOrDefault(x => x.Id == roleId);
            if (role == null) return NotFound($"No role {roleId} on site {siteId}.");
            var p = await Body<Principal>(r);
            if (p == null) return BadRequest("A JSON principal body is required.");
            if (!role.Principals.Any(x => x.PrincipalID == p.PrincipalID)) role.Principals.Add(p);
            return Results.NoContent();
        });
        m.MapDelete("/businessapp/v2/sites/{siteId:int}/Roles/{roleId:int}/Principals/{principalId:int}", (int siteId, int roleId, int principalId) =>
        {
            var role = FindSite(siteId)?.Roles.FirstOrDefault(x => x.Id == roleId);
            var removed = role?.Principals.RemoveAll(x => x.PrincipalID == principalId) ?? 0;
            return removed > 0 ? Results.NoContent() : NotFound($"Principal {principalId} is not in role {roleId} of site {siteId}.");
        });

        m.MapPost("/coursemanagement/v1/courses/{webId}/Actions/{action}", async (string webId, string action, HttpRequest r) =>
        {
            var kind = Store.Same(action, "SendCalendarInvitation") ? "invitation"
                : Store.Same(action, "SendCalendarCancellation") ? "cancellation" : null;
            if (kind == null) return NotFound($"No action '{action}'.");
            var body = await Body<JsonNode>(r);
            string loginName = body?["loginName"]?.ToString(), detailsPageUrl = body?["detailsPageUrl"]?.ToString();
            var isSend = md.Sites.Any(x => Store.SameId(x.SharePointWebId, webId))
                && md.Users.Any(u => Store.Same(u.LoginName, loginName));
            s.CalendarSends.Add(new CalendarSend(kind, webId, loginName, detailsPageUrl, isSend));
            return Results.Json(new { isSend });
        });

        m.MapGet("/principals/current", (HttpContext c) =>
            s.UserOf(c.Items["token"] as string) is { } u ? Results.Json(u.Public()) : NotFound("The token is not a Meldevia user's."));
        m.MapGet("/principals/search", (HttpRequest r) =>
        {
            var text = (string)r.Query["text"] ?? "";
            bool Has(string v) => v?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
            return Results.Json(md.Users.Where(u => Has(u.LoginName) || Has(u.DisplayName) || Has(u.Email)).Select(u => u.Public()));
        });
    }

    // A JSON body read with case-insensitive names; default when it is empty or not valid JSON.
    static async Task<T> Body<T>(HttpRequest r)
    {
        try
        {
            using var reader = new StreamReader(r.Body);
            var text = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text)) return default;
            if (typeof(T) == typeof(JsonNode))
                return (T)(object)JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
            return JsonSerializer.Deserialize<T>(text, Store.Json);
        }
        catch (JsonException) { return default; }
    }

    static IResult NotFound(string message) => Results.Json(new { message }, statusCode: 404);
    static IResult BadRequest(string message) => Results.Json(new { message }, statusCode: 400);
}
