/*
 * Wraps the mobile HTTP API: SendAsync sends each request as JSON with an optional bearer token,
 * and ReadAsync decodes the reply or turns it into an exception. The token lives in CurrentSession
 * and is mirrored in the vault under one key. LoginAsync writes both, Restore reloads them at
 * start and ClearSession empties both. Every call after sign-in except logout goes through
 * CallAsync, which refuses to send without a session and, on a 401 for the current session, clears
 * it and raises SessionExpired.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ixbeno.Core;

/// <summary>
/// The company's mobile API over HTTP and JSON. Its address is the IXBENO_API setting; the session
/// token is kept in the vault so that the next start can restore it.
/// </summary>
public sealed class MobileApi : IDisposable
{
    private const string SessionKey = "session";
    private const string Expired = "A sessão expirou ou o acesso foi revogado. Entra novamente.";
    private readonly SecureVault vault;
    private readonly HttpClient http;

    public MobileApi(SecureVault vault)
    {
        this.vault = vault;
        // An unset or empty IXBENO_API falls back to the built-in address.
        var address = Environment.GetEnvironmentVariable("IXBENO_API") is { Length: > 0 } setting ? setting : "https://desk.example/";
        // The trailing slash matters for relative paths: with a base path such as v1, api/me
        // resolves to v1/api/me, but without the slash the v1 segment would be dropped. The
        // 20-second timeout covers each request.
        http = new HttpClient { BaseAddress = new Uri(address.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Raised only by CallAsync, after the refused session has been cleared; logout never raises
    /// it.
    /// </summary>
    public event EventHandler? SessionExpired;
    public Session? CurrentSession { get; private set; }

    public bool Restore()
    {
        // The vault gives null for a missing, unreadable or cleared entry, and Restore then
        // returns false; the token is not checked with the server here.
        CurrentSession = vault.ReadData<Session>(SessionKey);
        return CurrentSession != null;
    }

    public async Task<MobileContext> LoginAsync(string email, string password, DeviceInfo device)
    {
        using var response = await SendAsync(HttpMethod.Post, "api/login", new { email, password, device }, null);
        // A refused login throws here, before CurrentSession is touched, so an earlier session
        // stays.
        var reply = await ReadAsync<LoginReply>(response);
        CurrentSession = new Session(reply.Token);
        vault.WriteData(SessionKey, CurrentSession);
        return reply.Context;
    }

    public async Task LogoutAsync()
    {
        // The local session is gone before the first await, so the window can leave at once.
        var session = CurrentSession;
        ClearSession();
        if (session == null) return;
        // SendAsync is called directly because CurrentSession is already null, so CallAsync would
        // throw, and a 401 here must not raise SessionExpired.
        using var response = await SendAsync(HttpMethod.Post, "api/logout", null, session.Token);
        // A 401 means the token is already invalid on the server; any other failure throws even
        // though the local session is gone.
        if (response.StatusCode != HttpStatusCode.Unauthorized) response.EnsureSuccessStatusCode();
    }

    public Task<MobileContext> MeAsync() => CallAsync<MobileContext>(HttpMethod.Get, "api/me");
    public Task<SipCredentials> GetSipCredentialsAsync() => CallAsync<SipCredentials>(HttpMethod.Get, "api/sip");
    public Task<Presence> HeartbeatAsync(string tenant, string? extensionId) => CallAsync<Presence>(HttpMethod.Post, $"api/{tenant}/heartbeat", new { extensionId });
    public Task<Presence> SetPresenceAsync(string tenant, string state) => CallAsync<Presence>(HttpMethod.Put, $"api/{tenant}/presence", new { state });
    public async Task<IReadOnlyList<DirectoryUser>> GetDirectoryAsync(string tenant) => await CallAsync<DirectoryUser[]>(HttpMethod.Get, $"api/{tenant}/directory");
    public async Task<IReadOnlyList<PersonalContact>> GetContactsAsync(string tenant) => await CallAsync<PersonalContact[]>(HttpMethod.Get, $"api/{tenant}/contacts");
    public async Task<IReadOnlyList<CallHistoryItem>> GetHistoryAsync(string tenant) => await CallAsync<CallHistoryItem[]>(HttpMethod.Get, $"api/{tenant}/calls");
    public Task<PersonalContact> SaveContactAsync(string tenant, string name, string number) => CallAsync<PersonalContact>(HttpMethod.Post, $"api/{tenant}/contacts", new { name, number });
    public async Task<IReadOnlyList<CallNote>> GetCallNotesAsync(string tenant, CallHistoryItem call) => await CallAsync<CallNote[]>(HttpMethod.Get, $"api/{tenant}/calls/{Uri.EscapeDataString(call.Identity)}/notes");

    /// <summary>
    /// SubmittedText is sent when set, so after Freeze a retry repeats the frozen text even if Text
    /// was edited in the meantime.
    /// </summary>
    public Task<NoteResult> SaveNoteAsync(CallNoteDraft draft, string tenant) => CallAsync<NoteResult>(HttpMethod.Post, $"api/{tenant}/notes",
        new { draft.Id, draft.CallId, draft.Number, Text = draft.SubmittedText ?? draft.Text, draft.From, draft.To, draft.WhenIso });

    public void Dispose() => http.Dispose();

    private async Task<T> CallAsync<T>(HttpMethod method, string path, object? body = null)
    {
        var session = CurrentSession ?? throw new ApiException(Expired);
        using var response = await SendAsync(method, path, body, session.Token);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Only the session that was refused is cleared: a newer sign-in stays.
            if (CurrentSession == session)
            {
                ClearSession();
                SessionExpired?.Invoke(this, EventArgs.Empty);
            }
            throw new ApiException(Expired);
        }
        return await ReadAsync<T>(response);
    }

    private void ClearSession()
    {
        CurrentSession = null;
        // A null entry is written instead of deleting the file; Restore reads it back as null.
        vault.WriteData<Session?>(SessionKey, null);
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, string? token)
    {
        var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        return http.SendAsync(request);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            string? message = null;
            try { message = (await response.Content.ReadFromJsonAsync<ApiError>())?.Message; }
            catch (JsonException) { }
            // A non-empty message from the server becomes ApiException. Otherwise, for example a
            // 500 with an empty or non-JSON body, an HttpRequestException "HTTP 500" carries the
            // status code.
            throw message is { Length: > 0 } ? new ApiException(message) : new HttpRequestException("HTTP " + (int)response.StatusCode, null, response.StatusCode);
        }
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    private record LoginReply(string Token, MobileContext Context);
    private record ApiError(string? Message);
}
