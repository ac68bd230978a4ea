// Stand-in for Windows data protection (DPAPI), compiled into Ixbeno.Core where Windows is not the
// build platform. Same called members as System.Security.Cryptography.ProtectedData; it really
// encrypts, with AES-GCM and a key kept in the user's profile.
namespace System.Security.Cryptography;

/// <summary>
/// Encrypts with AES-GCM under a random key kept in a file in the user profile; unlike Windows
/// DPAPI, the scope argument is ignored, so LocalMachine still binds data to this user.
/// </summary>
internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static byte[] Key()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixbeno", "vault.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        return key;
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Dados protegidos inválidos.");
        var result = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
        return result;
    }
}
