/*
 * Stand-in for Windows' data protection (ProtectedData and DataProtectionScope from
 * System.Security.Cryptography.ProtectedData), which works only on Windows. It encrypts for real
 * with AES-GCM under a random key kept in a file of the current user's profile. LocalMachine scope
 * and the optional entropy are not used by the agent and are ignored here.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    static readonly object gate = new();

    static byte[] Key()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "wake-protected-data.key");
        lock (gate)
        {
            if (!File.Exists(file))
            {
                File.WriteAllBytes(file + ".tmp", RandomNumberGenerator.GetBytes(32));
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file + ".tmp", UnixFileMode.UserRead | UnixFileMode.UserWrite);
                File.Move(file + ".tmp", file, true);
            }
            return File.ReadAllBytes(file);
        }
    }

    /// <summary>Returns a 12-byte nonce, the ciphertext and a 16-byte tag.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[12 + userData.Length + 16];
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using var aes = new AesGcm(Key(), 16);
        aes.Encrypt(result.AsSpan(0, 12), userData, result.AsSpan(12, userData.Length), result.AsSpan(12 + userData.Length));
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(12, plain.Length), encryptedData.AsSpan(12 + plain.Length), plain);
        return plain;
    }
}
