/*
 * Protect and Unprotect both derive the key through KeyFor, so a blob decrypts only when Unprotect
 * is given the identical hwid string. The GCM tag makes decryption reject any altered byte.
 */
using System.Security.Cryptography;
using System.Text;

namespace MiteDex.Core;

/// <summary>
/// AES-256-GCM: key = SHA256("MiteDexSecretBox|" + hwid),
/// output base64(iv[12] | authTag[16] | ciphertext). Used to keep ticket data
/// unreadable outside this machine.
/// </summary>
public static class SecretBox
{
    private static byte[] KeyFor(string hwid) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("MiteDexSecretBox|" + hwid));

    public static string Protect(string plain, string hwid)
    {
        // A new random 12-byte nonce on each call means the same text encrypts to a different blob
        // every time.
        var iv = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(KeyFor(hwid), AesGcm.TagByteSizes.MaxSize);
        aes.Encrypt(iv, data, cipher, tag);
        return Convert.ToBase64String(iv.Concat(tag).Concat(cipher).ToArray());
    }

    public static string? Unprotect(string? blob, string hwid)
    {
        try
        {
            // Null or empty input, bad base64, too short data, a wrong hwid and a tampered blob
            // all end in null rather than an exception.
            if (string.IsNullOrEmpty(blob)) return null;
            var all = Convert.FromBase64String(blob);
            // Offsets mirror the layout Protect writes: bytes 0 to 11 are the nonce, 12 to 27 the
            // tag, and the rest is ciphertext as long as the plaintext.
            var iv = all[..12];
            var tag = all[12..28];
            var cipher = all[28..];
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(KeyFor(hwid), AesGcm.TagByteSizes.MaxSize);
            aes.Decrypt(iv, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }
}
