// Stands in for DPAPI (System.Security.Cryptography.ProtectedData, Windows only) where the program
// is not built on Windows: AES-GCM with a random 256-bit key of the user, kept in a file only that
// user may read or write; the entropy is the associated data. Protected data is nonce, tag and
// ciphertext. On Windows the real DPAPI is used (the System.Security.Cryptography.ProtectedData package).
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    // The user's key: made once, in the user's own settings folder.
    private static readonly Lazy<byte[]> UserKey = new(() =>
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "TenantSupport365-dpapi.key");
        if (!File.Exists(path))
        {
            // Written aside and moved in, so that a process starting at the same time never reads half a key.
            var aside = path + "." + Environment.ProcessId;
#pragma warning disable CA1416 // UnixCreateMode: this file is never built on Windows.
            using (var file = new FileStream(aside, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                file.Write(RandomNumberGenerator.GetBytes(32));
#pragma warning restore CA1416
            try { File.Move(aside, path); }
            catch (IOException) { File.Delete(aside); }
        }
        return File.ReadAllBytes(path);
    });

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    /// <summary>Throws <see cref="CryptographicException"/> for data of another user or key, altered data or other entropy.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    // Only the user's own key is kept; the program asks for no other scope.
    private static byte[] Key(DataProtectionScope scope) =>
        scope == DataProtectionScope.CurrentUser ? UserKey.Value : throw new PlatformNotSupportedException("Only DataProtectionScope.CurrentUser is available here.");
}
