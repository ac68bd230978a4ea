/*
 * Runs the client API against a live in-process mobile server, which one ServerFixture instance
 * starts once for the whole class. Every test therefore shares the server's accounts, presence
 * states and saved contacts. Each test signs in seeded users through MobileApi, which keeps its
 * session in a SecureVault folder of its own unless a test passes one in to share it between
 * clients. The tests check what the server returns and refuses, the exact Portuguese messages
 * surfaced by ApiException, and when the SessionExpired event fires.
 */
using Ixbeno.Core;
using Ixbeno.MobileServer;
using Microsoft.AspNetCore.Builder;

namespace Ixbeno.Core.Tests;

/// <summary>Starts the mobile API stand-in on a free loopback port and points IXBENO_API at it.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, so parallel runs don't collide.
    /// </summary>
    private readonly WebApplication app = MobileServerApp.Create(["--urls", "http://127.0.0.1:0"]);

    public async Task InitializeAsync()
    {
        await app.StartAsync();
        // Read only after StartAsync, because only then does Urls hold the port actually bound
        // instead of the requested 0.
        Environment.SetEnvironmentVariable("IXBENO_API", app.Urls.First());
    }

    /// <summary>
    /// Stops the server once every test in the class has finished.
    /// </summary>
    public async Task DisposeAsync() => await app.DisposeAsync();
}

public class MobileApiTests : IClassFixture<ServerFixture>
{
    /// <summary>
    /// The same device description is sent with every login.
    /// </summary>
    private static readonly DeviceInfo Device = new("IxbeNo Windows", "PC", "test", "1.0.0", "pt-PT");

    /// <summary>
    /// A fresh, never-used folder, so no saved session leaks in from another test; the folders are
    /// not deleted afterwards.
    /// </summary>
    private static SecureVault NewVault() => new(Path.Combine(Path.GetTempPath(), "ixbeno-" + Guid.NewGuid()));

    /// <summary>
    /// Passing a vault lets a test reopen the stored session later from another MobileApi.
    /// </summary>
    private static async Task<(MobileApi Api, MobileContext Context)> SignIn(string email, string password, SecureVault? vault = null)
    {
        var api = new MobileApi(vault ?? NewVault());
        return (api, await api.LoginAsync(email, password, Device));
    }

    [Fact]
    public async Task SignInIsStoredAndRestored()
    {
        var vault = NewVault();
        var (_, context) = await SignIn("ana@acme.example", "segredo-ana", vault);
        Assert.Equal(("Ana Silva", "acme", "101"), (context.User.Name, context.Tenant!.Slug, context.Device.PreferredExtension!.Number));

        // A second client on the same vault acts like an app restart: Restore must find the saved
        // session, and MeAsync must give back the context from login.
        using var restarted = new MobileApi(vault);
        Assert.True(restarted.Restore());
        Assert.Equal(context, await restarted.MeAsync());
        // An empty vault has nothing to restore.
        Assert.False(new MobileApi(NewVault()).Restore());
    }

    [Fact]
    public async Task WrongPasswordIsRefusedWithTheServersMessage()
    {
        using var api = new MobileApi(NewVault());
        var expired = false;
        // A refused login must not be reported as an expired session.
        api.SessionExpired += (_, _) => expired = true;
        var error = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ana@acme.example", "errada", Device));
        Assert.Equal("Email ou palavra-passe incorretos.", error.Message);
        Assert.False(expired);
        Assert.Null(api.CurrentSession);
    }

    [Fact]
    public async Task LogoutRevokesTheTokenAndARevokedSessionExpires()
    {
        var vault = NewVault();
        var (api, _) = await SignIn("ana@acme.example", "segredo-ana", vault);
        // Shares the vault, so it restores the same token that api is about to revoke.
        using var other = new MobileApi(vault);
        Assert.True(other.Restore());
        var expired = 0;
        other.SessionExpired += (_, _) => expired++;

        // Not awaited yet: the session must already be cleared locally before the server answers.
        var logout = api.LogoutAsync();
        Assert.Null(api.CurrentSession);
        await logout;

        // The server now refuses the revoked token, which raises SessionExpired exactly once,
        // drops the session and leaves nothing in the vault to restore.
        await Assert.ThrowsAsync<ApiException>(other.MeAsync);
        Assert.Equal(1, expired);
        Assert.Null(other.CurrentSession);
        Assert.False(new MobileApi(vault).Restore());
    }

    [Fact]
    public async Task PresenceFollowsTheHeartbeat()
    {
        var (ana, _) = await SignIn("ana@acme.example", "segredo-ana");
        var (bruno, _) = await SignIn("bruno@acme.example", "segredo-bruno");
        // The heartbeat reports the automatic state; a manual state then overrides it, and an
        // unknown state such as ferias is refused.
        Assert.Equal(new Presence("disponivel", "Disponível"), await bruno.HeartbeatAsync("acme", "e102"));
        Assert.Equal("ocupado", (await bruno.SetPresenceAsync("acme", "ocupado")).ManualState);
        await Assert.ThrowsAsync<ApiException>(() => bruno.SetPresenceAsync("acme", "ferias"));

        var directory = await ana.GetDirectoryAsync("acme");
        Assert.Equal("Ocupado", directory.Single(user => user.Name == "Bruno Costa").Presence.Label);
        // Ana never sent a heartbeat, so she shows as Offline.
        Assert.Equal("Offline", directory.Single(user => user.Name == "Ana Silva").Presence.Label);
        // The server is shared by the whole class, so Bruno's state is set back for the tests that
        // follow.
        await bruno.SetPresenceAsync("acme", "disponivel");
    }

    [Fact]
    public async Task ListsLoadForTheTenantOnly()
    {
        var (ana, _) = await SignIn("ana@acme.example", "segredo-ana");
        // Ordered before comparing, so only the set of extensions matters, not the order the
        // server lists users in.
        Assert.Equal(["101", "102"], (await ana.GetDirectoryAsync("acme")).SelectMany(user => user.Extensions).Select(extension => extension.Number).Order());
        Assert.Contains(new PersonalContact("Carlos Mendes", "+351912345678"), await ana.GetContactsAsync("acme"));
        var history = await ana.GetHistoryAsync("acme");
        // Identities and numbers are checked in the order the server returns them.
        Assert.Equal(["c2", "c1"], history.Select(call => call.Identity));
        Assert.Equal(["102", "+351912345678"], history.Select(call => call.Number));

        var (rita, context) = await SignIn("rita@semcliente.example", "segredo-rita");
        // A user with no tenant can still sign in, but gets no Tenant, and tenant calls, SIP
        // credentials included, are refused.
        Assert.Null(context.Tenant);
        Assert.Equal("Sem acesso a este cliente.", (await Assert.ThrowsAsync<ApiException>(() => rita.GetContactsAsync("acme"))).Message);
        await Assert.ThrowsAsync<ApiException>(rita.GetSipCredentialsAsync);
    }

    [Fact]
    public async Task NewContactIsSavedOrRefusedWithAMessage()
    {
        var (bruno, _) = await SignIn("bruno@acme.example", "segredo-bruno");
        await bruno.SaveContactAsync("acme", "Loja", "21 300 00 00");
        // The server strips the spaces before storing, so 21 300 00 00 comes back as 213000000.
        Assert.Contains(new PersonalContact("Loja", "213000000"), await bruno.GetContactsAsync("acme"));
        // A blank name and a number with letters are each refused with the server's own message.
        Assert.Equal("Indica o nome do contacto.", (await Assert.ThrowsAsync<ApiException>(() => bruno.SaveContactAsync("acme", " ", "101"))).Message);
        Assert.Equal("Indica um número de telefone ou extensão válido.", (await Assert.ThrowsAsync<ApiException>(() => bruno.SaveContactAsync("acme", "Loja", "abc"))).Message);
    }

    [Fact]
    public async Task NoteIsSavedOnceAndAnUnknownCallIsPending()
    {
        var (ana, _) = await SignIn("ana@acme.example", "segredo-ana");
        var call = (await ana.GetHistoryAsync("acme")).Single(item => item.Identity == "c1");
        // Freeze records the text to submit, so the copy sent next with Text changed still stores
        // the frozen Ligar amanhã.
        var draft = new CallNoteDraft(Guid.NewGuid(), call.Identity, call.Number, "Ligar amanhã", call.From, call.To, call.WhenIso).Freeze();
        Assert.Equal(new NoteResult(true, false), await ana.SaveNoteAsync(draft with { Text = "editado depois" }, "acme"));
        // Sending the same draft again is accepted but adds no second note.
        Assert.Equal(new NoteResult(true, false), await ana.SaveNoteAsync(draft, "acme"));
        var note = Assert.Single(await ana.GetCallNotesAsync("acme", call));
        Assert.Equal(("Ligar amanhã", "Ana Silva"), (note.Note, note.Author?.Name));

        // The server doesn't know this call id; the note is still accepted, with the second flag
        // set.
        var unsynced = new CallNoteDraft(Guid.NewGuid(), "c-nova", "102", "Nota", "101", "102", DateTimeOffset.UtcNow.ToString("O"));
        Assert.Equal(new NoteResult(true, true), await ana.SaveNoteAsync(unsynced, "acme"));
    }

    [Fact]
    public async Task SipCredentialsBelongToTheTenant()
    {
        var (ana, _) = await SignIn("ana@acme.example", "segredo-ana");
        var credentials = await ana.GetSipCredentialsAsync();
        // Validate throws InvalidOperationException when the tenant differs or the password is
        // empty.
        credentials.Validate("acme");
        Assert.Equal("101", credentials.Number);
        Assert.Throws<InvalidOperationException>(() => credentials.Validate("outro"));
        Assert.Throws<InvalidOperationException>(() => (credentials with { Password = "" }).Validate("acme"));
    }
}
