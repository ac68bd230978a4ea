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
        Assert.Null(vault.ReadData<List<string>>("notes"));
        vault.WriteData("offline-dev-1", true);
        vault.UpdateData<List<string>>("notes", saved => { saved ??= new(); saved.Add("a"); return saved; });
        vault.UpdateData<List<string>>("notes", saved => { saved!.Add("b"); return saved; });

        var reopened = new SecureVault(folder);
        Assert.True(reopened.ReadData<bool>("offline-dev-1"));
        Assert.Equal(["a", "b"], reopened.ReadData<List<string>>("notes"));
    }

    [Fact]
    public void NothingIsStoredAsPlainTextAndAnUnreadableEntryGivesDefault()
    {
        var vault = new SecureVault(folder);
        vault.WriteData("session", "token-secreto");
        var file = Assert.Single(Directory.GetFiles(folder));
        Assert.DoesNotContain("token-secreto", Encoding.UTF8.GetString(File.ReadAllBytes(file)));

        var bytes = File.ReadAllBytes(file);
        bytes[^1] ^= 1;
        File.WriteAllBytes(file, bytes);
        Assert.Null(vault.ReadData<string>("session"));
    }
}
