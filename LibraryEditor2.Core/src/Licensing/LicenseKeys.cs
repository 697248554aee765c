namespace LibraryEditor2.Core.Licensing;

/// <summary>
/// Public key that licenses are verified with (ECDSA P-256, SubjectPublicKeyInfo, base64).
/// </summary>
public static class LicenseKeys
{
    /// <summary>
    /// Replacing it makes every license signed for the old key fail verification.
    /// </summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjzPKZMYuGxfSh2uCCDePJLL/Yw3Vj2AazgIkoZ0J90us5L8aJb2KR59Mqrtaj0wl39nJ4wEYz6cqeypb/D8QkQ==";
}
