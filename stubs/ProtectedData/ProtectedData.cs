/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists only on
 * Windows. Data is sealed with AES-GCM under a random key kept in a file of the user's profile,
 * with the optional entropy bound in as associated data, so another entropy, another key or a
 * changed byte fails to decrypt with a CryptographicException, as DPAPI does.
 */
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }

public static class ProtectedData
{
    const int NonceSize = 12, TagSize = 16;

    static byte[] Key(DataProtectionScope scope)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "protected-data-stand-in");
        var file = Path.Combine(folder, scope == DataProtectionScope.CurrentUser ? "user.key" : "machine.key");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(folder);
            var temp = file + "." + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temp, RandomNumberGenerator.GetBytes(32));
            // Another process may have written its key first; the first one stays.
            try { File.Move(temp, file); } catch (IOException) { File.Delete(temp); }
        }
        return File.ReadAllBytes(file);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }
}
