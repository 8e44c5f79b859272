// Stand-in for MimeKit 5's CryptographyModule (MimeKit.Cryptography package), which no served MimeKit line has.
// MimeKit 4.18.2, which the server uses, registers its cryptography (DKIM signing included) by itself, so there is
// nothing to set up: Initialize does nothing.
namespace MimeKit.Cryptography;

public static class CryptographyModule
{
    /// <summary>Called once at start, before any mail is signed.</summary>
    public static void Initialize() { }
}
