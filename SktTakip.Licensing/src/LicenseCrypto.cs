/*
 * Signs and verifies key payloads with ECDSA P-256 over SHA-256. The producer side creates a key
 * pair, stores the private key as a password-encrypted PKCS#8 file next to the executable, and
 * loads it again to sign. The program side only imports a Base64 SubjectPublicKeyInfo key to check
 * 64-byte signatures. Any problem during verification turns into a false result instead of an
 * exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace SktTakip.Licensing;

/// <summary>
/// ECDSA (P-256) imza ve doğrulama. Açık anahtar okunabilir Base64 metin; özel
/// anahtar parolayla şifrelenmiş PKCS#8 dosyası.
/// </summary>
public static class LicenseCrypto
{
    /// <summary>
    /// DERLEME ZAMANI YAPILANDIRMASI: Üretici yeni bir anahtar çifti oluşturunca
    /// açık anahtarı buraya yapıştırır ve programı yeniden derler.
    /// </summary>
    public const string PUBLIC_KEY_BASE64 = "BURAYA_ACIK_ANAHTARI_YAPISTIRIN";

    /// <summary>
    /// Gives false while the compiled-in key is blank or begins with "BURAYA". Callers use this to
    /// report that licensing is not configured.
    /// </summary>
    public static bool AcikAnahtarAyarlandiMi =>
        !string.IsNullOrWhiteSpace(PUBLIC_KEY_BASE64)
        && !PUBLIC_KEY_BASE64.StartsWith("BURAYA", StringComparison.OrdinalIgnoreCase);

    public static bool Dogrula(byte[] veri, byte[] imza)
    {
        // Verifies against the compiled-in public key.
        return Dogrula(veri, imza, PUBLIC_KEY_BASE64);
    }

    public static bool Dogrula(byte[] veri, byte[] imza, string acikAnahtarBase64)
    {
        if (string.IsNullOrWhiteSpace(acikAnahtarBase64) ||
            acikAnahtarBase64.StartsWith("BURAYA", StringComparison.OrdinalIgnoreCase))
            return false;
        // .NET's ECDsa SignData produces a 64-byte r||s signature for P-256. Any other length, or
        // a null argument, fails here before any key is imported.
        if (veri == null || imza == null || imza.Length != 64)
            return false;
        try
        {
            var pubBytes = Convert.FromBase64String(acikAnahtarBase64);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(pubBytes, out _);
            // Any exception, such as bad Base64, a malformed key or a key for another algorithm,
            // is caught below and reported as an invalid signature.
            return ecdsa.VerifyData(veri, imza, HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    // =========================================================
    // ÜRETİCİ TARAFI
    // =========================================================

    public static string OzelAnahtarYolu => Path.Combine(AppContext.BaseDirectory, "ozel_anahtar.evmedor");
    /// <summary>
    /// Only checks that the file exists. Whether the password is right is known only when
    /// OzelAnahtariYukle tries to import it.
    /// </summary>
    public static bool OzelAnahtarVarMi => File.Exists(OzelAnahtarYolu);

    public static string AnahtarCiftiOlustur(string parola)
    {
        // A blank password or one shorter than 8 characters throws before any key is generated.
        if (string.IsNullOrWhiteSpace(parola) || parola.Length < 8)
            throw new ArgumentException("Parola en az 8 karakter olmalidir.");

        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The private key is encrypted with AES-256-CBC, using a SHA-256 password-based key
        // derived with 200000 iterations.
        var ozelSifreli = ecdsa.ExportEncryptedPkcs8PrivateKey(
            parola.AsSpan(),
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 200000));
        // Overwrites any existing key file. Keys issued earlier can then be verified only with the
        // previous public key.
        File.WriteAllBytes(OzelAnahtarYolu, ozelSifreli);
        // The returned Base64 text is the value meant for PUBLIC_KEY_BASE64.
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }

    public static string AcikAnahtariOku(string parola)
    {
        using var ecdsa = OzelAnahtariYukle(parola);
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }

    public static byte[] Imzala(byte[] veri, string parola)
    {
        using var ecdsa = OzelAnahtariYukle(parola);
        // Returns a 64-byte signature, which is the length Dogrula and KeyCodec.Parse expect.
        return ecdsa.SignData(veri, HashAlgorithmName.SHA256);
    }

    private static ECDsa OzelAnahtariYukle(string parola)
    {
        if (!OzelAnahtarVarMi)
            throw new InvalidOperationException("Ozel anahtar dosyasi bulunamadi. Once 'Anahtar Cifti Olustur' adimini yapin.");
        var dosya = File.ReadAllBytes(OzelAnahtarYolu);
        var ecdsa = ECDsa.Create();
        try
        {
            // On success the caller owns the ECDsa and disposes it with a using statement. On
            // failure it is disposed here, and every import error is reported as a wrong password
            // or a corrupt file.
            ecdsa.ImportEncryptedPkcs8PrivateKey(parola.AsSpan(), dosya, out _);
            return ecdsa;
        }
        catch
        {
            ecdsa.Dispose();
            throw new UnauthorizedAccessException("Parola hatali veya ozel anahtar dosyasi bozuk.");
        }
    }

    public static void OzelAnahtariYedekle(string hedefYol)
    {
        if (!OzelAnahtarVarMi)
            throw new InvalidOperationException("Yedeklenecek ozel anahtar bulunamadi.");
        File.Copy(OzelAnahtarYolu, hedefYol, overwrite: true);
    }

    /// <summary>
    /// Returns the first six bytes of SHA-256 over the decoded key as hex pairs separated by
    /// spaces. Null or invalid Base64 gives "-".
    /// </summary>
    public static string AnahtarParmakIzi(string acikAnahtarBase64)
    {
        try
        {
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Convert.FromBase64String(acikAnahtarBase64));
            return BitConverter.ToString(hash, 0, 6).Replace("-", " ");
        }
        catch
        {
            return "-";
        }
    }
}
