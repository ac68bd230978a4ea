// Stand-in for the native SIP signalling and audio engine, which no package provides and this
// repository cannot hold. It keeps the calls in memory and reports every change as an event, as
// the real engine does: registration succeeds with complete credentials, a dialled call is
// answered by the far end, and Ring stands for the network offering this phone a call.
using System.Collections.Concurrent;
using Ixbeno.Core;

namespace Ixbeno.Windows;

public sealed class NativeEngine : IPhoneEngine
{
    private readonly ConcurrentDictionary<string, EngineCall> calls = new();
    private SipCredentials? account;
    private int next;

    public event Action<bool, string?>? RegistrationChanged;
    public event Action<EngineCall>? CallChanged;

    public Task RegisterAsync(SipCredentials credentials)
    {
        var complete = new[] { credentials.Number, credentials.Username, credentials.Password, credentials.Domain }.All(part => !string.IsNullOrWhiteSpace(part));
        account = complete ? credentials : null;
        RegistrationChanged?.Invoke(complete, complete ? null : "credenciais SIP incompletas");
        return Task.CompletedTask;
    }

    public Task UnregisterAsync()
    {
        account = null;
        return Task.CompletedTask;
    }

    /// <summary>The network rings this phone; an empty number is a withheld caller.</summary>
    public string Ring(string number)
    {
        if (account == null) throw new InvalidOperationException("O telefone não está registado.");
        return Report(new EngineCall(NewId(), number, PhoneState.Ringing)).Id;
    }

    public Task<string> DialAsync(string number)
    {
        if (account == null) throw new InvalidOperationException("O telefone não está registado.");
        var call = Report(new EngineCall(NewId(), number, PhoneState.Dialing));
        Report(call with { State = PhoneState.Connected });
        return Task.FromResult(call.Id);
    }

    public Task AnswerAsync(string callId) => Change(callId, call => call with { State = PhoneState.Connected });
    public Task HangupAsync(string callId) => Change(callId, call => call with { State = PhoneState.Ended });
    public Task HoldAsync(string callId, bool hold) => Change(callId, call => call with { Held = hold });
    public Task MuteAsync(string callId, bool mute) => Change(callId, call => call with { Muted = mute });
    public Task DtmfAsync(string callId, string digit) => Change(callId, call => call);

    public async Task TransferAsync(string callId, string consultId)
    {
        if (!calls.ContainsKey(callId) || !calls.ContainsKey(consultId)) throw new InvalidOperationException("A chamada já não existe.");
        await HangupAsync(consultId);
        await HangupAsync(callId);
    }

    public ValueTask DisposeAsync()
    {
        calls.Clear();
        account = null;
        return ValueTask.CompletedTask;
    }

    private string NewId() => "call-" + Interlocked.Increment(ref next);

    private Task Change(string callId, Func<EngineCall, EngineCall> change)
    {
        if (!calls.TryGetValue(callId, out var call)) throw new InvalidOperationException("A chamada já não existe.");
        Report(change(call));
        return Task.CompletedTask;
    }

    private EngineCall Report(EngineCall call)
    {
        if (call.State == PhoneState.Ended) calls.TryRemove(call.Id, out _);
        else calls[call.Id] = call;
        CallChanged?.Invoke(call);
        return call;
    }
}
