using System.Security.Cryptography;
using System.Text;

namespace Teltaren.Core.Security;

/// <summary>
/// Password di sblocco della policy gestita (<c>ManagedPolicy.UnlockHash</c>), fatta dalla console:
/// PBKDF2 con HMAC-SHA256 nella forma <c>pbkdf2-sha256$&lt;iterazioni&gt;$&lt;sale base64&gt;$&lt;hash base64&gt;</c>,
/// la derivazione della password in UTF-8 lunga quanto l'hash.
/// </summary>
public static class Pbkdf2
{
    /// <summary>
    /// Returns false instead of throwing for a malformed hash: wrong part count or prefix, fewer
    /// than 1 iteration, or bad base64.
    /// </summary>
    public static bool Check(string password, string hash)
    {
        var parts = hash.Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2-sha256" || !int.TryParse(parts[1], out var iterations) || iterations < 1)
            return false;
        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations,
                HashAlgorithmName.SHA256, expected.Length);
            // The derived length equals the stored length, so FixedTimeEquals compares equal
            // spans. An empty stored hash never matches.
            return expected.Length > 0 && CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
