// Stand-in for the company's mobile API server, which is not part of this repository: a small
// working replacement that keeps its state in memory, seeded from seed.json beside it. It checks
// passwords, issues and revokes tokens, makes a device per sign-in, and serves the directory,
// contacts, calls and call notes of the signed-in user.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixbeno.MobileServer;

public static class MobileServerApp
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var seed = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!;
        var state = new ServerState(seed);

        app.MapPost("/api/login", (LoginRequest body) => state.Login(body));
        app.MapGet("/api/me", (HttpContext http) => state.With(http, null, state.Me));
        app.MapPost("/api/logout", (HttpContext http) => state.With(http, null, state.Logout));
        app.MapGet("/api/sip", (HttpContext http) => state.With(http, null, state.Sip));
        app.MapPost("/api/{tenant}/heartbeat", (HttpContext http, string tenant) => state.With(http, tenant, state.Heartbeat));
        app.MapPut("/api/{tenant}/presence", (HttpContext http, string tenant, PresenceRequest body) => state.With(http, tenant, user => state.SetPresence(user, body.State)));
        app.MapGet("/api/{tenant}/directory", (HttpContext http, string tenant) => state.With(http, tenant, user => state.Directory(tenant)));
        app.MapGet("/api/{tenant}/contacts", (HttpContext http, string tenant) => state.With(http, tenant, state.Contacts));
        app.MapPost("/api/{tenant}/contacts", (HttpContext http, string tenant, Contact body) => state.With(http, tenant, user => state.AddContact(user, body)));
        app.MapGet("/api/{tenant}/calls", (HttpContext http, string tenant) => state.With(http, tenant, state.Calls));
        app.MapGet("/api/{tenant}/calls/{id}/notes", (HttpContext http, string tenant, string id) => state.With(http, tenant, user => state.Notes(id)));
        app.MapPost("/api/{tenant}/notes", (HttpContext http, string tenant, NoteRequest body) => state.With(http, tenant, user => state.SaveNote(user, body)));
        return app;
    }
}

public record SeedData(TenantSeed[] Tenants, UserSeed[] Users, CallSeed[] Calls);
public record TenantSeed(string Id, string Slug, string Name, string SipDomain);
public record ExtensionSeed(string Id, string Number, string SipPassword);
public record UserSeed(string Id, string Name, string Email, string Password, string? Tenant, ExtensionSeed[] Extensions, Contact[] Contacts);
public record CallSeed(string Id, string From, string To, string When);
public record Contact(string Name, string Number);
public record LoginRequest(string Email, string Password, JsonElement Device);
public record PresenceRequest(string State);
public record NoteRequest(Guid Id, string CallId, string Number, string Text, string From, string To, string WhenIso);
public record SignIn(string Token, UserSeed User, string DeviceId, ExtensionSeed? Extension);
public record NoteEntry(Guid DraftId, string CallId, string Text, DateTimeOffset CreatedAt, UserSeed Author, bool Pending);

public class ServerState(SeedData seed)
{
    private static readonly TimeSpan Recent = TimeSpan.FromSeconds(90);
    private static readonly Dictionary<string, string> Labels = new() { ["disponivel"] = "Disponível", ["ocupado"] = "Ocupado", ["ausente"] = "Ausente" };
    private readonly object gate = new();
    private readonly Dictionary<string, SignIn> tokens = new();
    private readonly Dictionary<string, DateTimeOffset> lastSeen = new();
    private readonly Dictionary<string, string> manual = new();
    private readonly Dictionary<string, List<Contact>> contacts = seed.Users.ToDictionary(user => user.Id, user => user.Contacts.ToList());
    private readonly List<NoteEntry> notes = new();
    private int devices;

    private static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    public IResult Login(LoginRequest body)
    {
        lock (gate)
        {
            var user = seed.Users.FirstOrDefault(user => user.Email.Equals(body.Email?.Trim(), StringComparison.OrdinalIgnoreCase) && user.Password == body.Password);
            if (user == null) return Error(401, "Email ou palavra-passe incorretos.");
            var signIn = new SignIn(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), user, "dev-" + ++devices, user.Extensions.FirstOrDefault());
            tokens[signIn.Token] = signIn;
            return Results.Ok(new { token = signIn.Token, context = Context(signIn) });
        }
    }

    /// <summary>Runs an action for the bearer of a valid token, inside the tenant when one is named.
    /// Results are built in full under the lock.</summary>
    public IResult With(HttpContext http, string? tenant, Func<SignIn, IResult> action)
    {
        var header = http.Request.Headers.Authorization.ToString();
        lock (gate)
        {
            if (!header.StartsWith("Bearer ") || !tokens.TryGetValue(header["Bearer ".Length..], out var signIn)) return Error(401, "Sessão inválida.");
            if (tenant != null && signIn.User.Tenant != tenant) return Error(403, "Sem acesso a este cliente.");
            return action(signIn);
        }
    }

    public IResult Me(SignIn signIn) => Results.Ok(Context(signIn));

    public IResult Logout(SignIn signIn)
    {
        tokens.Remove(signIn.Token);
        return Results.NoContent();
    }

    public IResult Sip(SignIn signIn)
    {
        var tenant = seed.Tenants.FirstOrDefault(tenant => tenant.Slug == signIn.User.Tenant);
        if (tenant == null || signIn.Extension is not { } extension) return Error(404, "Este dispositivo não tem uma extensão atribuída.");
        return Results.Ok(new { tenant = tenant.Slug, number = extension.Number, username = extension.Number, password = extension.SipPassword, domain = tenant.SipDomain });
    }

    public IResult Heartbeat(SignIn signIn)
    {
        lastSeen[signIn.User.Id] = DateTimeOffset.UtcNow;
        return Results.Ok(PresenceOf(signIn.User));
    }

    public IResult SetPresence(SignIn signIn, string state)
    {
        if (!Labels.ContainsKey(state)) return Error(400, "Estado de presença desconhecido.");
        manual[signIn.User.Id] = state;
        return Results.Ok(PresenceOf(signIn.User));
    }

    public IResult Directory(string tenant) => Results.Ok(seed.Users.Where(user => user.Tenant == tenant)
        .Select(user => new { name = user.Name, extensions = user.Extensions.Select(extension => new { extension.Id, extension.Number }), presence = PresenceOf(user) }).ToArray());

    public IResult Contacts(SignIn signIn) => Results.Ok(contacts[signIn.User.Id].ToArray());

    public IResult AddContact(SignIn signIn, Contact body)
    {
        if (string.IsNullOrWhiteSpace(body.Name)) return Error(400, "Indica o nome do contacto.");
        var number = Regex.Replace(body.Number ?? "", @"[\s\-.()]", "");
        if (!Regex.IsMatch(number, @"^\+?\d{2,15}$")) return Error(400, "Indica um número de telefone ou extensão válido.");
        var contact = new Contact(body.Name.Trim(), number);
        contacts[signIn.User.Id].Add(contact);
        return Results.Ok(contact);
    }

    public IResult Calls(SignIn signIn)
    {
        var own = signIn.User.Extensions.Select(extension => extension.Number).ToHashSet();
        return Results.Ok(seed.Calls.Where(call => own.Contains(call.From) || own.Contains(call.To)).OrderByDescending(call => call.When)
            .Select(call => new { identity = call.Id, number = own.Contains(call.From) ? call.To : call.From, from = call.From, to = call.To, whenIso = call.When }).ToArray());
    }

    public IResult Notes(string callId) => Results.Ok(notes.Where(note => note.CallId == callId && !note.Pending)
        .Select(note => new { note = note.Text, createdAtIso = note.CreatedAt.ToString("O"), author = new { id = note.Author.Id, name = note.Author.Name } }).ToArray());

    /// <summary>A repeated send with the same draft Id stores nothing new; a note for a call that is
    /// not known yet is kept as pending.</summary>
    public IResult SaveNote(SignIn signIn, NoteRequest body)
    {
        if (string.IsNullOrWhiteSpace(body.Text)) return Error(400, "A nota está vazia.");
        var note = notes.FirstOrDefault(note => note.DraftId == body.Id);
        if (note == null)
        {
            note = new NoteEntry(body.Id, body.CallId, body.Text, DateTimeOffset.UtcNow, signIn.User, !seed.Calls.Any(call => call.Id == body.CallId));
            notes.Add(note);
        }
        return Results.Ok(new { ok = true, pending = note.Pending });
    }

    private object Context(SignIn signIn)
    {
        var tenant = seed.Tenants.FirstOrDefault(tenant => tenant.Slug == signIn.User.Tenant);
        return new
        {
            user = new { id = signIn.User.Id, name = signIn.User.Name },
            tenant = tenant == null ? null : new { id = tenant.Id, slug = tenant.Slug, name = tenant.Name },
            device = new { id = signIn.DeviceId, preferredExtension = signIn.Extension == null ? null : new { id = signIn.Extension.Id, number = signIn.Extension.Number } }
        };
    }

    private object PresenceOf(UserSeed user)
    {
        var state = manual.GetValueOrDefault(user.Id, "disponivel");
        var online = lastSeen.TryGetValue(user.Id, out var seen) && DateTimeOffset.UtcNow - seen < Recent;
        return new { manualState = state, label = online ? Labels[state] : "Offline" };
    }
}
