/*
 * Records that carry the API's requests and replies, plus three small rules: how a call time is
 * shown, which text a note retry sends, and when SIP credentials may be used.
 */
namespace Ixbeno.Core;

public record Session(string Token);
public record User(string Id, string Name);
public record Tenant(string Id, string Slug, string Name);
public record Extension(string Id, string Number);
public record Device(string Id, Extension? PreferredExtension);
public record MobileContext(User User, Tenant? Tenant, Device Device);
public record DeviceInfo(string Name, string Platform, string OsVersion, string AppVersion, string Locale);
public record Presence(string ManualState, string Label);
public record DirectoryUser(string Name, IReadOnlyList<Extension> Extensions, Presence Presence);
public record PersonalContact(string Name, string Number);
public record CallNote(string Note, string CreatedAtIso, User? Author);
public record NoteResult(bool Ok, bool? Pending);

public record CallHistoryItem(string Identity, string Number, string From, string To, string WhenIso)
{
    /// <summary>
    /// A time that does not parse is shown as the raw text.
    /// </summary>
    public string DisplayTime => DateTimeOffset.TryParse(WhenIso, out var when) ? CallTime.Format(when) : WhenIso;
}

public record CallNoteDraft(Guid Id, string CallId, string Number, string Text, string From, string To, string WhenIso)
{
    /// <summary>The text that was sent and not yet confirmed; a retry sends exactly this.</summary>
    public string? SubmittedText { get; init; }

    /// <summary>
    /// Copies Text into SubmittedText; SaveNoteAsync sends SubmittedText when set, so later edits
    /// of Text do not change a retry.
    /// </summary>
    public CallNoteDraft Freeze() => this with { SubmittedText = Text };
}

public record SipCredentials(string Tenant, string Number, string Username, string Password, string Domain)
{
    public void Validate(string tenant)
    {
        // Whitespace-only counts as missing, and completeness is checked before the tenant.
        if (new[] { Tenant, Number, Username, Password, Domain }.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("As credenciais do telefone estão incompletas. Contacta o administrador.");
        if (Tenant != tenant)
            throw new InvalidOperationException("As credenciais do telefone pertencem a outro cliente.");
    }
}

public class ApiException(string message) : Exception(message);

public static class CallTime
{
    /// <summary>
    /// In this custom format, / and : stand for the current culture's date and time separators, so
    /// the output may use other characters.
    /// </summary>
    public static string Format(DateTimeOffset value) => value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
}
