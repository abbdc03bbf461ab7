// Stands in for the data the real services keep (Azure AD tenant, Graph people, Meldevia platform):
// the seed's shape, the runtime records, and the in-memory store loaded from the JSON seed.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace StandIn;

public class Seed
{
    public string Tenant { get; set; } = "";
    public List<Client> Clients { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();
    public string Version { get; set; } = "";
    public Dictionary<string, List<JsonObject>> People { get; set; } = new();
    public DirectoryData Directory { get; set; } = new();
    public MeldeviaData Meldevia { get; set; } = new();
}

public class Client { public string Id { get; set; } public string Secret { get; set; } }
public class Account { public string Username { get; set; } public string Password { get; set; } }

// Directory objects stay as JSON so any Azure AD field passes through; users may carry "manager", groups "members".
public class DirectoryData
{
    public List<JsonObject> Users { get; set; } = new();
    public List<JsonObject> Groups { get; set; } = new();
}

public class MeldeviaData
{
    public List<MeldeviaUser> Users { get; set; } = new();
    public List<WebHookEvent> Events { get; set; } = new();
    public List<Registration> Registrations { get; set; } = new();
    public Dictionary<string, List<AppInstance>> Apps { get; set; } = new();
    public List<Site> Sites { get; set; } = new();
}

public class MeldeviaUser
{
    public string Token { get; set; }
    public int PrincipalID { get; set; }
    public string LoginName { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public object Public() => new { PrincipalID, LoginName, DisplayName, Email };
}

public class WebHookEvent { public string Name { get; set; } }
public class Registration { public int Id { get; set; } public bool Enabled { get; set; } public string Url { get; set; } public WebHookEvent WebHookEvent { get; set; } }
public class AppInstance { public int Id { get; set; } public string Url { get; set; } }
public class IdName { public int Id { get; set; } public string Name { get; set; } }

public class Site
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string SharePointWebId { get; set; }
    public string SharePointWebUrl { get; set; }
    public IdName Instance { get; set; }
    public IdName SiteType { get; set; }
    public List<Role> Roles { get; set; } = new();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonNode Request { get; set; }
}

public class Role
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string InternalName { get; set; }
    public List<Principal> Principals { get; set; } = new();
}

public class Principal
{
    public int PrincipalID { get; set; }
    public string LoginName { get; set; }
    public string DisplayName { get; set; }
    public string GroupId { get; set; }
    public int Type { get; set; }
}

public record Issued(string Subject, string Kind, string ClientId, string Resource, long ExpiresOn);
public record Install(string Url, string ProcessId, string Status);
public record Provisioning(int SiteId, string ProcessId, int Status);
public record CalendarSend(string Kind, string CourseId, string LoginName, string DetailsPageUrl, bool IsSend);
public record RequestEntry(DateTimeOffset Time, string Method, string Host, string Path, string Query, bool Authorization);

public class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public Seed Seed { get; private set; }
    public Dictionary<string, Issued> Tokens { get; } = new();
    public List<Install> Installs { get; } = new();
    public List<Provisioning> Provisionings { get; } = new();
    public List<CalendarSend> CalendarSends { get; } = new();
    public Queue<RequestEntry> Requests { get; } = new();

    public static Store Load(string path)
    {
        // Property names are matched case-insensitively because of the web defaults, and comments
        // and trailing commas in the seed are tolerated.
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), Json);
        seed.People = new(seed.People ?? new(), StringComparer.OrdinalIgnoreCase);
        seed.Meldevia.Apps = new(seed.Meldevia.Apps ?? new(), StringComparer.OrdinalIgnoreCase);
        return new Store { Seed = seed };
    }

    public MeldeviaData Meldevia => Seed.Meldevia;

    /// <summary>
    /// A token is valid here as long as it is stored, with no check of ExpiresOn or Resource. Real
    /// services refuse expired tokens and tokens issued for another resource.
    /// </summary>
    public bool IsValid(string token) =>
        token != null && (Tokens.ContainsKey(token) || Meldevia.Users.Any(u => u.Token == token));

    // The Meldevia user behind a bearer token: a seed token, or a login token issued to that username.
    public MeldeviaUser UserOf(string token)
    {
        if (token == null) return null;
        var direct = Meldevia.Users.FirstOrDefault(u => u.Token == token);
        if (direct != null) return direct;
        return Tokens.TryGetValue(token, out var i) && i.Kind == "account"
            ? Meldevia.Users.FirstOrDefault(u => Same(u.LoginName, i.Subject)) : null;
    }

    public void LogRequest(RequestEntry e)
    {
        Requests.Enqueue(e);
        while (Requests.Count > 200) Requests.Dequeue();
    }

    public object Snapshot() => new
    {
        Seed.Tenant,
        Seed.Version,
        Directory = Seed.Directory,
        Meldevia = new { Meldevia.Registrations, Meldevia.Sites },
        Installs,
        Provisionings,
        CalendarSends,
        IssuedTokenCount = Tokens.Count,
        Issued = Tokens.Values,
    };

    public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // Ids such as GUIDs compare by value when both parse (braces and case ignored), else as text.
    public static bool SameId(string a, string b) =>
        Guid.TryParse(a, out var x) && Guid.TryParse(b, out var y) ? x == y : Same(a, b);
}
