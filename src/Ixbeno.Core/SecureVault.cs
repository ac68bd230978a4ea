/*
 * Keeps each key as its own file of JSON encrypted with Windows data protection for the current
 * user. One lock serialises reads and writes within an instance. UpdateData runs read, change and
 * write under that lock as one step, so two updates through the same vault cannot interleave.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixbeno.Core;

/// <summary>
/// Small values kept for the current Windows user: each key is a file of JSON protected with data
/// protection, under the local application data folder.
/// </summary>
public sealed class SecureVault(string? folder = null)
{
    private readonly string folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbeNo");
    private readonly object gate = new();

    public T? ReadData<T>(string key)
    {
        lock (gate) return Read<T>(key);
    }

    public void WriteData<T>(string key, T value)
    {
        lock (gate) Write(key, value);
    }

    public T UpdateData<T>(string key, Func<T?, T> change)
    {
        lock (gate)
        {
            // change receives default when the key is missing or unreadable.
            var value = change(Read<T>(key));
            Write(key, value);
            return value;
        }
    }

    private string PathOf(string key) => Path.Combine(folder, key + ".dat");

    private T? Read<T>(string key)
    {
        // A missing file, data protected for another user or corrupted, or bad JSON all give
        // default instead of throwing.
        try { return JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(File.ReadAllBytes(PathOf(key)), null, DataProtectionScope.CurrentUser)); }
        catch (Exception e) when (e is IOException or CryptographicException or JsonException) { return default; }
    }

    private void Write<T>(string key, T value)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(PathOf(key), ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), null, DataProtectionScope.CurrentUser));
    }
}
