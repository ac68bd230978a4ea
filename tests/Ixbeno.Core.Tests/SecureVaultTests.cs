/*
 * Checks SecureVault as a keyed store of typed values in one folder. ReadData gives the default
 * for a missing or unreadable key, and WriteData replaces a value. UpdateData passes the current
 * value, null when absent, to a function and stores what it returns. A second instance on the same
 * folder must read back what the first wrote.
 */
using System.Text;
using Ixbeno.Core;

namespace Ixbeno.Core.Tests;

public class SecureVaultTests
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "ixbeno-" + Guid.NewGuid());

    [Fact]
    public void DataRoundTripsAndUpdatesInPlace()
    {
        var vault = new SecureVault(folder);
        Assert.False(vault.ReadData<bool>("offline-dev-1"));
        Assert.Null(vault.ReadData<List<CallNoteDraft>>("notes-u1-t1"));
        var first = new CallNoteDraft(Guid.NewGuid(), "c1", "101", "rascunho", "101", "102", "2026-12-01T10:15:00Z");
        var second = first with { Id = Guid.NewGuid(), CallId = "c2" };
        vault.WriteData("offline-dev-1", true);
        // saved is null on the first update, hence the ??=.
        vault.UpdateData<List<CallNoteDraft>>("notes-u1-t1", saved => { saved ??= new(); saved.Add(first); saved.Add(second); return saved; });
        vault.UpdateData<List<CallNoteDraft>>("notes-u1-t1", saved => { saved!.RemoveAll(item => item.Id == first.Id); saved.Add(first.Freeze()); return saved; });

        var reopened = new SecureVault(folder);
        Assert.True(reopened.ReadData<bool>("offline-dev-1"));
        Assert.Equal([second, first.Freeze()], reopened.ReadData<List<CallNoteDraft>>("notes-u1-t1"));
        // Freeze keeps the submitted text through the round trip.
        Assert.Equal("rascunho", reopened.ReadData<List<CallNoteDraft>>("notes-u1-t1")![1].SubmittedText);
    }

    [Fact]
    public void NothingIsStoredAsPlainTextAndAnUnreadableEntryGivesDefault()
    {
        var vault = new SecureVault(folder);
        vault.WriteData("session", "token-secreto");
        // One key gives exactly one file, and its bytes must not hold the value as plain UTF-8.
        var file = Assert.Single(Directory.GetFiles(folder));
        Assert.DoesNotContain("token-secreto", Encoding.UTF8.GetString(File.ReadAllBytes(file)));

        var bytes = File.ReadAllBytes(file);
        // Flipping one bit makes the entry unreadable; reading then gives null rather than
        // throwing.
        bytes[^1] ^= 1;
        File.WriteAllBytes(file, bytes);
        Assert.Null(vault.ReadData<string>("session"));
    }
}
