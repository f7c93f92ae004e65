/*
 * Packs the customer list (hidden entries included) and the exported sign-ins into one JSON
 * document sealed with AES-GCM, under a key that PBKDF2 derives from a password, and unpacks such
 * a file again. The layout is magic, salt, nonce, tag, then ciphertext. Restore reads at the
 * offsets Create writes. The magic is also passed as associated data, so the header and the sealed
 * text must both match.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static TenantSupport365.Services.Localization.Tr;

namespace TenantSupport365.Services;

/// <summary>The customer list and the remembered sign-ins in one password-encrypted file: a header, a salt for the
/// key that PBKDF2 derives from the password, then the JSON sealed with AES-GCM.</summary>
public sealed class BackupService(TenantStore tenants, TokenStore tokens)
{
    public sealed record Summary(int Customers, int SignIns);

    private sealed record Content(List<TenantEntry> Customers, List<TokenStore.Remembered> SignIns);

    private static readonly byte[] Magic = "TS365BK1"u8.ToArray();
    /// <summary>
    /// Restore takes its offsets from these sizes and Key uses the iteration count, so changing any
    /// of them leaves earlier backups unreadable.
    /// </summary>
    private const int Iterations = 600_000, SaltSize = 16, NonceSize = 12, TagSize = 16;

    public byte[] Create(string password, out Summary summary)
    {
        var content = new Content(tenants.AllWithHidden(), tokens.Export());
        summary = new Summary(content.Customers.Count, content.SignIns.Count);
        var plain = JsonSerializer.SerializeToUtf8Bytes(content);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var sealedText = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(Key(password, salt), TagSize)) aes.Encrypt(nonce, plain, sealedText, tag, Magic);
        // The header is 8 magic bytes + 16 salt + 12 nonce + 16 tag = 52 bytes, followed by
        // ciphertext as long as the JSON.
        return [.. Magic, .. salt, .. nonce, .. tag, .. sealedText];
    }

    public Summary Restore(byte[] data, string password)
    {
        var head = Magic.Length + SaltSize + NonceSize + TagSize;
        // A file shorter than the header, or one with another start, is refused before any key is
        // derived.
        if (data.Length < head || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException(T("This file isn't a TenantSupport365 backup."));
        var salt = data.AsSpan(Magic.Length, SaltSize);
        var nonce = data.AsSpan(Magic.Length + SaltSize, NonceSize);
        var tag = data.AsSpan(Magic.Length + SaltSize + NonceSize, TagSize);
        var plain = new byte[data.Length - head];
        try
        {
            using var aes = new AesGcm(Key(password, salt), TagSize);
            aes.Decrypt(nonce, data.AsSpan(head), tag, plain, Magic);
        }
        catch (AuthenticationTagMismatchException)
        {
            // A wrong password and altered bytes both fail the tag check, so the message names
            // both.
            throw new InvalidDataException(T("The password doesn't fit this backup (or the file is damaged). Type the password the backup was made with."));
        }

        var content = JsonSerializer.Deserialize<Content>(plain)!;
        foreach (var c in content.Customers)
        {
            tenants.Add(c.TenantId, c.Domain, c.Name, c.Via);
            // Add takes only id, domain, name and via. Update then copies the GDAP, preparation,
            // hidden, admin and default-group fields.
            tenants.Update(c.TenantId, t =>
            {
                t.GdapState = c.GdapState; t.GdapRequestId = c.GdapRequestId; t.GdapRenewalId = c.GdapRenewalId;
                t.PreparedOn = c.PreparedOn; t.PrepareProblem = c.PrepareProblem; t.Hidden = c.Hidden;
                t.AdminAccount = c.AdminAccount; t.DefaultGroupId = c.DefaultGroupId; t.DefaultGroupName = c.DefaultGroupName;
            });
        }
        return new Summary(content.Customers.Count, tokens.Import(content.SignIns));
    }

    /// <summary>
    /// Produces a 32-byte key, so AES-GCM runs with a 256-bit key.
    /// </summary>
    private static byte[] Key(string password, ReadOnlySpan<byte> salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
}
