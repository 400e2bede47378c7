// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), for the Linux test build
// only: the program uses the real DPAPI of the Windows desktop framework. Data is sealed with
// AES-GCM under a random key of the current user, kept in a file only that user can read.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static readonly Lazy<byte[]> UserKey = new(() =>
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        var path = Path.Combine(dir, "dpapi-stand-in.key");
        if (!File.Exists(path))
        {
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return File.ReadAllBytes(path);
    });

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey.Value, TagSize);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
        return sealedData;
    }

    /// <summary>Data that was not sealed under this user's key throws CryptographicException.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Not data protected for this user.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }
}
