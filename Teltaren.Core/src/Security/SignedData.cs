using System.Security.Cryptography;

namespace Teltaren.Core.Security;

/// <summary>
/// Verifica delle firme del gateway (manifest degli aggiornamenti, lista dei siti bloccati):
/// ECDSA P-256 con SHA-256, chiave pubblica in <see cref="CloudOptions.PublicKey"/>.
/// </summary>
public static class SignedData
{
    /// <summary>Vero se <paramref name="signature"/> firma <paramref name="data"/>; senza chiave nulla è valido.</summary>
    public static bool Verify(string? publicKey, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // With no configured key, every signature is rejected.
        if (string.IsNullOrWhiteSpace(publicKey)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            // Bad base64 or an unusable key gives false rather than an exception.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()), out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
