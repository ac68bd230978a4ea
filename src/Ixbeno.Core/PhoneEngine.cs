namespace Ixbeno.Core;

public enum RegistrationState { Offline, Registering, Registered, Failed }
public enum PhoneState { Dialing, Ringing, Connected, Ended }

/// <summary>A call as the engine reports it after each change.</summary>
public record EngineCall(string Id, string Number, PhoneState State, bool Held = false, bool Muted = false);

/// <summary>What PhoneController needs of a SIP and audio engine. Results arrive as events, from any thread.</summary>
public interface IPhoneEngine : IAsyncDisposable
{
    /// <summary>Registered or not, with the reason when it failed or was lost.</summary>
    event Action<bool, string?>? RegistrationChanged;
    /// <summary>A call was offered, changed or ended.</summary>
    event Action<EngineCall>? CallChanged;

    Task RegisterAsync(SipCredentials credentials);
    Task UnregisterAsync();
    Task<string> DialAsync(string number);
    Task AnswerAsync(string callId);
    Task HangupAsync(string callId);
    Task HoldAsync(string callId, bool hold);
    Task MuteAsync(string callId, bool mute);
    Task DtmfAsync(string callId, string digit);
    /// <summary>Attended transfer: joins the held call with the consulted one.</summary>
    Task TransferAsync(string callId, string consultId);
}
