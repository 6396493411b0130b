/*
 * Holds the PEM public key used to check update manifests; the raw literal drops the indentation
 * of its closing quotes.
 */
namespace MelteNor;

/// <summary>The launcher's own build of the manifest key.</summary>
internal static class LauncherKeys
{
    public const string MANIFEST_PUBLIC_KEY = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyd1mmRE1T5D/oYBPaxIoAPwumTJ+
        HxkahJQtmZBPeMSFgr2Wvjs204HviFXhdTPM43nvNa/f8XalBbnl0Owaig==
        -----END PUBLIC KEY-----
        """;
}
