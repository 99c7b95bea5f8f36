/*
 * Checks a detached manifest signature against a PEM public key with SHA-256 and PKCS#1 v1.5
 * padding. The signature arrives as ASCII base64 text; text that is not valid base64 returns false
 * instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace QuaneTia.Patching;

/// <summary>Verifica manifest.sig: base64 de una firma RSA PKCS#1 v1.5 SHA-256 de manifest.json.</summary>
public static class RsaManifestVerifier
{
    public static bool Verify(byte[] data, byte[] signature, string publicKeyPem)
    {
        byte[] signatureBytes;
        // Trim drops surrounding whitespace such as a trailing newline in the .sig file before
        // decoding.
        try { signatureBytes = Convert.FromBase64String(Encoding.ASCII.GetString(signature).Trim()); }
        catch (FormatException) { return false; }
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        return rsa.VerifyData(data, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
