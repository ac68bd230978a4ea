/*
 * Keeps a snapshot array of PhoneCall records and a registration state, both rebuilt from
 * IPhoneEngine events, and checks the softphone's rules before passing commands to the engine.
 * Apart from AnswerAsync's pending flag and StopAsync's reset, commands do not edit the array. The
 * engine reports each result through CallChanged, and OnCall adds, replaces or removes one call
 * under gate. Registration likewise returns through RegistrationChanged. A consult keeps the held
 * call in heldId and the colleague's call in consultId.
 */
namespace Ixbeno.Core;

/// <summary>A call as the window shows it.</summary>
public record PhoneCall(string Id, string Number, PhoneState State, bool LocalHold, bool Muted, bool AnswerPending)
{
    public bool Connected => State == PhoneState.Connected;

    /// <summary>
    /// AnswerPending wins over the state; a Connected call falls to the last arm, shown as held or
    /// in call.
    /// </summary>
    public string Label => AnswerPending ? "A atender…" : State switch
    {
        PhoneState.Ringing => "Chamada recebida",
        PhoneState.Dialing => "A chamar…",
        _ => LocalHold ? "Em espera" : "Em chamada"
    };
}

/// <summary>
/// The softphone's rules over a SIP engine: registration, the calls, and a consult with attended
/// transfer. Engine events may arrive on any thread; Calls is a snapshot that is replaced, never
/// changed, so it can be read while they arrive.
/// </summary>
public sealed class PhoneController : IAsyncDisposable
{
    private readonly IPhoneEngine engine;
    private readonly object gate = new();
    private PhoneCall[] calls = [];
    private SipCredentials? credentials;
    /// <summary>
    /// heldId and consultId are set together in ConsultAsync and cleared together elsewhere, so
    /// both are null or both hold ids.
    /// </summary>
    private string? tenant, heldId, consultId;
    private volatile RegistrationState registration;

    public PhoneController(IPhoneEngine engine)
    {
        this.engine = engine;
        engine.RegistrationChanged += OnRegistration;
        engine.CallChanged += OnCall;
    }

    public event Action? Changed;
    public event Action<string>? Notice;
    public IReadOnlyList<PhoneCall> Calls => calls;
    public RegistrationState Registration => registration;
    public bool Consulting => consultId != null;
    public bool Transferring { get; private set; }

    public async Task StartAsync(SipCredentials credentials, string tenant)
    {
        // SipCredentials is a record, so == compares values: credentials fetched again with the
        // same fields count as the same.
        var same = credentials == this.credentials && tenant == this.tenant;
        // The same account while Registered or Registering does nothing; from Failed or Offline it
        // registers again.
        if (same && registration is RegistrationState.Registered or RegistrationState.Registering) return;
        if (!same && registration == RegistrationState.Registered) await engine.UnregisterAsync();
        this.credentials = credentials; this.tenant = tenant;
        await RegisterAsync();
    }

    public async Task StopAsync()
    {
        var registered = registration is RegistrationState.Registered or RegistrationState.Registering;
        credentials = null; tenant = null;
        try
        {
            // Iterates the array taken at the start, so Ended events that replace the field
            // meanwhile do not disturb the loop.
            foreach (var call in calls) await engine.HangupAsync(call.Id);
            if (registered) await engine.UnregisterAsync();
        }
        finally
        {
            // Runs even if a hangup throws, so the state ends empty and Offline while the
            // exception still propagates.
            lock (gate) { calls = []; heldId = consultId = null; }
            SetRegistration(RegistrationState.Offline);
        }
    }

    /// <summary>Without a network the phone is offline; when the network is back, or its address
    /// changed, it registers again with the kept credentials. Calls are kept.</summary>
    public async Task NetworkChangedAsync(bool available, bool addressChanged)
    {
        if (credentials == null) return;
        if (!available) SetRegistration(RegistrationState.Offline);
        else if (addressChanged || registration != RegistrationState.Registered) await RegisterAsync();
    }

    public async Task DialAsync(string number)
    {
        if (registration != RegistrationState.Registered) throw new InvalidOperationException("O telefone não está ligado. Aguarda a ligação ou usa \"Voltar a ligar\".");
        // Only one call at a time here; ConsultAsync dials its second call without this check.
        if (calls.Length > 0) throw new InvalidOperationException("Termina a chamada atual antes de fazer outra.");
        await engine.DialAsync(number);
    }

    public async Task AnswerAsync(string id)
    {
        // Set before awaiting so the label changes at once. OnCall keeps the flag only while the
        // engine still reports Ringing, and a failure resets it before rethrowing.
        Update(id, call => call with { AnswerPending = true });
        try { await engine.AnswerAsync(id); }
        catch { Update(id, call => call with { AnswerPending = false }); throw; }
    }

    public Task EndAsync(string id) => engine.HangupAsync(id);
    public Task ToggleMuteAsync(string id) => engine.MuteAsync(id, !Find(id).Muted);
    public Task ToggleHoldAsync(string id) => engine.HoldAsync(id, !Find(id).LocalHold);

    public Task DtmfAsync(string id, string digit)
    {
        var call = Find(id);
        if (!call.Connected || call.LocalHold) throw new InvalidOperationException("O teclado só funciona numa chamada atendida e fora de espera.");
        return engine.DtmfAsync(id, digit);
    }

    /// <summary>Holds the call and dials a colleague, who must be one of the allowed numbers.</summary>
    public async Task ConsultAsync(string callId, string target, IEnumerable<string> allowedNumbers)
    {
        if (!allowedNumbers.Contains(target)) throw new InvalidOperationException("Só é possível consultar extensões da equipa.");
        var call = Find(callId);
        if (Consulting || !call.Connected) throw new InvalidOperationException("Atende uma chamada antes de consultar um colega.");
        if (!call.LocalHold) await engine.HoldAsync(callId, true);
        var consult = await engine.DialAsync(target);
        // Stored only after the dial returns; until then Consulting is false and the consulted
        // call looks like an ordinary second call.
        lock (gate) { heldId = callId; consultId = consult; }
        Changed?.Invoke();
    }

    public async Task CompleteTransferAsync()
    {
        if (heldId is not { } held || consultId is not { } consult) throw new InvalidOperationException("Não há consulta em curso.");
        Transferring = true; Changed?.Invoke();
        // A failed transfer becomes a Notice, not an exception, and both ids stay; they clear only
        // when OnCall sees one of the two calls end.
        try { await engine.TransferAsync(held, consult); }
        catch { Notice?.Invoke("Não foi possível concluir a transferência. A consulta continua."); }
        finally { Transferring = false; Changed?.Invoke(); }
    }

    public async Task CancelConsultAsync()
    {
        if (heldId is not { } held || consultId is not { } consult) return;
        // The Ended event for the consulted call clears both ids in OnCall, and then the held call
        // is taken off hold.
        await engine.HangupAsync(consult);
        await engine.HoldAsync(held, false);
    }

    public async ValueTask DisposeAsync()
    {
        try { await StopAsync(); }
        finally
        {
            engine.RegistrationChanged -= OnRegistration;
            engine.CallChanged -= OnCall;
            await engine.DisposeAsync();
        }
    }

    private PhoneCall Find(string id) => calls.FirstOrDefault(call => call.Id == id) ?? throw new InvalidOperationException("A chamada já terminou.");

    private async Task RegisterAsync()
    {
        SetRegistration(RegistrationState.Registering);
        // Both callers set or check credentials before this runs. A thrown error becomes Failed
        // plus a Notice instead of propagating, and success arrives later through OnRegistration.
        try { await engine.RegisterAsync(credentials!); }
        catch (Exception e) { Fail(e.Message); }
    }

    private void OnRegistration(bool registered, string? reason)
    {
        // A stopped phone ignores what its engine reports late.
        if (credentials == null) return;
        if (registered) SetRegistration(RegistrationState.Registered);
        else Fail(reason);
    }

    private void Fail(string? reason)
    {
        SetRegistration(RegistrationState.Failed);
        Notice?.Invoke("Não foi possível ligar o telefone" + (string.IsNullOrWhiteSpace(reason) ? "." : ": " + reason));
    }

    private void SetRegistration(RegistrationState state)
    {
        registration = state;
        Changed?.Invoke();
    }

    private void Update(string id, Func<PhoneCall, PhoneCall> change)
    {
        lock (gate) calls = calls.Select(call => call.Id == id ? change(call) : call).ToArray();
        Changed?.Invoke();
    }

    private void OnCall(EngineCall e)
    {
        lock (gate)
        {
            var old = calls.FirstOrDefault(call => call.Id == e.Id);
            // A pending answer survives only while Ringing: once the engine reports Connected the
            // flag drops, and a call seen for the first time never has it.
            var next = new PhoneCall(e.Id, e.Number, e.State, e.Held, e.Muted, old?.AnswerPending == true && e.State == PhoneState.Ringing);
            if (e.State == PhoneState.Ended)
            {
                // Either side of a consult ending ends the consult.
                if (e.Id == heldId || e.Id == consultId) heldId = consultId = null;
                calls = calls.Where(call => call.Id != e.Id).ToArray();
            }
            else calls = old == null ? [.. calls, next] : calls.Select(call => call.Id == e.Id ? next : call).ToArray();
        }
        // Raised outside the lock, so handlers that read Calls or send commands do not run while
        // gate is held.
        Changed?.Invoke();
    }
}
