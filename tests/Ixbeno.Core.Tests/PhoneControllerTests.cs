/*
 * Drives PhoneController over a NativeEngine, with engine.Ring standing in for an incoming call.
 * xUnit builds a new test class instance per test, so each test gets its own controller and
 * engine. StartAsync with credentials and tenant must come before dialling, and each Notice
 * message is collected in notices. The tests cover a single call at a time, mute and hold, consult
 * transfers, network loss and StopAsync.
 */
using Ixbeno.Core;
using Ixbeno.Windows;

namespace Ixbeno.Core.Tests;

public class PhoneControllerTests
{
    private static readonly SipCredentials Credentials = new("acme", "101", "101", "sip-101", "sip.desk.example");
    private readonly NativeEngine engine = new();
    private readonly PhoneController phone;
    private readonly List<string> notices = new();

    public PhoneControllerTests()
    {
        phone = new PhoneController(engine);
        phone.Notice += notices.Add;
    }

    /// <summary>
    /// Registers, dials and returns the one call that must then exist.
    /// </summary>
    private async Task<PhoneCall> Connected(string number = "912345678")
    {
        await phone.StartAsync(Credentials, "acme");
        await phone.DialAsync(number);
        return Assert.Single(phone.Calls);
    }

    [Fact]
    public async Task RegistersAndDialsOnce()
    {
        // Dialling before StartAsync is refused with a not-connected message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.DialAsync("102"));
        Assert.Contains("não está ligado", refused.Message);

        var call = await Connected("102");
        Assert.Equal(RegistrationState.Registered, phone.Registration);
        Assert.Equal(("102", "Em chamada"), (call.Number, call.Label));
        // Starting again while registered keeps the call up, and a second dial while a call is
        // active is refused.
        await phone.StartAsync(Credentials, "acme");
        Assert.Single(phone.Calls);
        await Assert.ThrowsAsync<InvalidOperationException>(() => phone.DialAsync("103"));
    }

    [Fact]
    public async Task IncompleteCredentialsFailWithANotice()
    {
        // An empty password leaves registration Failed and raises exactly one notice; a later
        // start with full credentials still registers.
        await phone.StartAsync(Credentials with { Password = "" }, "acme");
        Assert.Equal(RegistrationState.Failed, phone.Registration);
        Assert.Single(notices);
        await phone.StartAsync(Credentials, "acme");
        Assert.Equal(RegistrationState.Registered, phone.Registration);
    }

    [Fact]
    public async Task IncomingCallsAreAnsweredOrDeclined()
    {
        await phone.StartAsync(Credentials, "acme");
        // Ring returns the new call's id, and the call shows as ringing until answered.
        var id = engine.Ring("+351912345678");
        Assert.Equal(("Chamada recebida", PhoneState.Ringing), (phone.Calls[0].Label, phone.Calls[0].State));
        await phone.AnswerAsync(id);
        Assert.True(phone.Calls[0].Connected);
        Assert.False(phone.Calls[0].AnswerPending);
        await phone.EndAsync(id);

        // An incoming call with no caller number keeps an empty Number instead of failing.
        engine.Ring("");
        Assert.Equal("", phone.Calls[0].Number);
        await phone.EndAsync(phone.Calls[0].Id);
        Assert.Empty(phone.Calls);
    }

    [Fact]
    public async Task MuteHoldAndDtmf()
    {
        var call = await Connected();
        await phone.ToggleMuteAsync(call.Id);
        await phone.ToggleHoldAsync(call.Id);
        Assert.Equal((true, true, "Em espera"), (phone.Calls[0].Muted, phone.Calls[0].LocalHold, phone.Calls[0].Label));
        // DTMF is refused while the call is on hold and allowed again once it is resumed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => phone.DtmfAsync(call.Id, "1"));
        await phone.ToggleHoldAsync(call.Id);
        await phone.DtmfAsync(call.Id, "1");
        Assert.False(phone.Calls[0].LocalHold);
    }

    [Fact]
    public async Task ConsultThenCompleteTheTransfer()
    {
        var call = await Connected();
        // A target outside the allowed list is refused and no consult starts.
        await Assert.ThrowsAsync<InvalidOperationException>(() => phone.ConsultAsync(call.Id, "999", ["101", "102"]));
        Assert.False(phone.Consulting);

        await phone.ConsultAsync(call.Id, "102", ["101", "102"]);
        Assert.True(phone.Consulting);
        // Consulting puts the original call on hold, and the consult call stays active.
        Assert.Equal([true, false], phone.Calls.Select(item => item.LocalHold));
        // Completing the transfer clears both calls and both flags.
        await phone.CompleteTransferAsync();
        Assert.False(phone.Consulting || phone.Transferring);
        Assert.Empty(phone.Calls);
    }

    [Fact]
    public async Task CancelledConsultResumesTheCall()
    {
        var call = await Connected();
        await phone.ConsultAsync(call.Id, "102", ["102"]);
        await phone.CancelConsultAsync();
        Assert.False(phone.Consulting);
        var resumed = Assert.Single(phone.Calls);
        // Cancelling resumes the same original call, taken off hold.
        Assert.Equal((call.Id, false), (resumed.Id, resumed.LocalHold));
    }

    [Fact]
    public async Task NetworkLossKeepsCallsAndReRegisters()
    {
        await Connected();
        // Losing the network sets registration Offline but keeps the call.
        await phone.NetworkChangedAsync(false, true);
        Assert.Equal(RegistrationState.Offline, phone.Registration);
        await phone.NetworkChangedAsync(true, true);
        Assert.Equal(RegistrationState.Registered, phone.Registration);
        Assert.Single(phone.Calls);
    }

    [Fact]
    public async Task StopEndsCallsAndStaysOffline()
    {
        await Connected();
        // A second StopAsync is harmless.
        await phone.StopAsync();
        await phone.StopAsync();
        Assert.Empty(phone.Calls);
        Assert.Equal(RegistrationState.Offline, phone.Registration);
        // After StopAsync, the network coming back does not re-register, and dialling stays
        // refused.
        await phone.NetworkChangedAsync(true, true);
        Assert.Equal(RegistrationState.Offline, phone.Registration);
        await Assert.ThrowsAsync<InvalidOperationException>(() => phone.DialAsync("102"));
    }

    [Fact]
    public void NumbersAreNormalisedOrRefused()
    {
        // Spaces and hyphens are stripped, while a leading + or * is kept; blank input gives a
        // message, and letters are refused.
        Assert.Equal("+351912345678", PhoneNumber.Require(" +351 912-345-678 "));
        Assert.Equal("*97", PhoneNumber.Require("*97"));
        Assert.Equal("Escreve o número a ligar.", Assert.Throws<InvalidOperationException>(() => PhoneNumber.Require("  ")).Message);
        Assert.Throws<InvalidOperationException>(() => PhoneNumber.Require("12ab"));
    }
}
