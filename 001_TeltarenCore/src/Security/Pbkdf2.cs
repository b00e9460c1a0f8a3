namespace Teltaren.Core.Security;

// PLACEHOLDER: filled under issue "Fleet".
public static class Pbkdf2
{
    public static bool Check(string password, string hash) => throw new NotImplementedException();
}
