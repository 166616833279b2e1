namespace ElneNor.Core.Services;

/// <summary>The last token and signature the licence server issued, sent along with web API calls.</summary>
public static class LicenseProof
{
    public static string? Token { get; private set; }
    public static string? Signature { get; private set; }

    public static void Set(string? token, string? signature)
    {
        Token = token;
        Signature = signature;
    }
}
