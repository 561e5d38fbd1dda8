/*
 * Tests key-pair creation, license key generation and key decoding. UreticiTests creates a
 * password-protected key pair on disk, signs keys with it, and checks them against the public key.
 * It also shows that the license manager refuses every key while no public key is configured.
 * KeyCodecTests builds payloads directly to check length, version and truncation limits. The
 * UreticiTests tests rewrite the same private key file, so they live in one class and run in
 * sequence.
 */
using System.Text;
using SktTakip.Licensing;

namespace SktTakipLicensing.Tests;

// Özel anahtar dosyası test derlemesinin yanında durur: dosyayı yazan testler tek sınıfta, sırayla çalışır.
public class UreticiTests
{
    private const string Parola = "dogru-parola-123";

    [Fact]
    public void YeniAnahtar_AcikAnahtarlaDogrulanir_DegisinceReddedilir()
    {
        var acik = LicenseCrypto.AnahtarCiftiOlustur(Parola);
        // Reading the public key back with the same password returns exactly what generation
        // produced.
        Assert.Equal(acik, LicenseCrypto.AcikAnahtariOku(Parola));
        // The fingerprint is six uppercase two-digit hex groups separated by single spaces.
        Assert.Matches("^([0-9A-F]{2} ){5}[0-9A-F]{2}$", LicenseCrypto.AnahtarParmakIzi(acik));

        // The company name is trimmed before it goes into the payload, and the type, day count and
        // signature all survive decoding.
        var anahtar = LicenseGenerator.YeniAnahtar(30, "  Örnek Market ", Parola);
        var cozum = KeyCodec.Parse(anahtar);
        Assert.True(cozum.Ok);
        Assert.Equal(KeyCodec.TypeNew, cozum.Type);
        Assert.Equal(30, cozum.Days);
        Assert.Equal("Örnek Market", cozum.Company);
        Assert.True(LicenseCrypto.Dogrula(cozum.Payload, cozum.Signature, acik));

        // Firma alanındaki bir karakter değişince imza tutmaz.
        var i = anahtar.IndexOf('-') + 1;
        // Replaces the first character after the first dash, turning 'A' into 'B' and anything
        // else into 'A', so it always changes. The key still decodes, but the signature no longer
        // matches.
        var bozuk = anahtar[..i] + (anahtar[i] == 'A' ? 'B' : 'A') + anahtar[(i + 1)..];
        var bozukCozum = KeyCodec.Parse(bozuk);
        Assert.True(bozukCozum.Ok);
        Assert.False(LicenseCrypto.Dogrula(bozukCozum.Payload, bozukCozum.Signature, acik));

        // The backup must be byte-for-byte identical to the private key file.
        var yedek = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".evmedor");
        LicenseCrypto.OzelAnahtariYedekle(yedek);
        Assert.Equal(File.ReadAllBytes(LicenseCrypto.OzelAnahtarYolu), File.ReadAllBytes(yedek));
        File.Delete(yedek);
    }

    [Fact]
    public void GirdiDenetimleri()
    {
        LicenseCrypto.AnahtarCiftiOlustur(Parola);
        // Negative days, more than 36500 days, blank company names, a seven-character password and
        // a wrong signing password are all refused. A wrong password raises
        // UnauthorizedAccessException rather than ArgumentException.
        Assert.Throws<ArgumentException>(() => LicenseGenerator.YeniAnahtar(-1, "Firma", Parola));
        Assert.Throws<ArgumentException>(() => LicenseGenerator.YeniAnahtar(36501, "Firma", Parola));
        Assert.Throws<ArgumentException>(() => LicenseGenerator.YeniAnahtar(10, "  ", Parola));
        Assert.Throws<ArgumentException>(() => LicenseCrypto.AnahtarCiftiOlustur("kisa123"));
        Assert.Throws<UnauthorizedAccessException>(() => LicenseCrypto.Imzala(new byte[] { 1 }, "yanlis-parola"));
        // Sınırsız (0 gün) ve en uzun süre kabul edilir.
        Assert.Equal(0, KeyCodec.Parse(LicenseGenerator.YeniAnahtar(0, "Firma", Parola)).Days);
        Assert.Equal(36500, KeyCodec.Parse(LicenseGenerator.YeniAnahtar(36500, "Firma", Parola)).Days);
    }

    [Fact]
    public void LisansDenetimiYururlukte_YerTutucuAcikAnahtarla()
    {
        LicenseCrypto.AnahtarCiftiOlustur(Parola);
        var anahtar = LicenseGenerator.YeniAnahtar(30, "Firma", Parola);

        // Because the licensing side reports no public key configured, extension, activation,
        // reading and the license check all fail. The check marks itself NotConfigured, and the
        // activation message says the key is not configured.
        Assert.False(LicenseCrypto.AcikAnahtarAyarlandiMi);
        Assert.Throws<ArgumentException>(() => LicenseGenerator.UzatmaAnahtari(30, anahtar, Parola, out _));
        Assert.False(LicenseManager.ActivateKey(anahtar, out var mesaj, out var bilgi));
        Assert.Contains("yapılandırılmamış", mesaj);
        Assert.Null(bilgi);
        Assert.False(LicenseManager.ReadKey(anahtar).Valid);
        var durum = LicenseManager.CheckLicense();
        Assert.False(durum.Valid);
        Assert.True(durum.NotConfigured);
    }
}

public class KeyCodecTests
{
    /// <summary>
    /// Builds a well-formed payload and then overwrites byte 0 with the given version. It appends
    /// an all-zero signature that is `fazla` bytes longer than SignatureLen, so the test can break
    /// either the version or the length.
    /// </summary>
    private static string Anahtar(byte surum, int fazla = 0)
    {
        var payload = KeyCodec.PayloadOlustur(KeyCodec.TypeNew, 5, "Firma", null);
        payload[0] = surum;
        return KeyCodec.Birlestir(payload, new byte[KeyCodec.SignatureLen + fazla]);
    }

    [Fact]
    public void NormalizeVeParmakIzi_AyiricilariVeHarfBuyuklugunuYokSayar()
    {
        // Spaces, tabs, line breaks and dashes are removed and letters are upper-cased. Because of
        // this, keys typed differently give the same fingerprint, while a single changed character
        // gives a different one.
        Assert.Equal("ABCD1234", KeyCodec.Normalize(" ab-cd\t12 34\r\n"));
        Assert.Equal(KeyCodec.ParmakIzi("ABCD-EFGH"), KeyCodec.ParmakIzi("abcd efgh"));
        Assert.NotEqual(KeyCodec.ParmakIzi("ABCD-EFGH"), KeyCodec.ParmakIzi("ABCD-EFGI"));
    }

    [Fact]
    public void Parse_KisaYanlisSurumVeYanlisUzunluguReddeder()
    {
        // Only the current version with an exact signature length decodes. A short string, version
        // 2 or one extra signature byte all fail.
        Assert.True(KeyCodec.Parse(Anahtar(KeyCodec.Version)).Ok);
        Assert.False(KeyCodec.Parse("ABCDEFGH").Ok);
        Assert.False(KeyCodec.Parse(Anahtar(2)).Ok);
        Assert.False(KeyCodec.Parse(Anahtar(KeyCodec.Version, fazla: 1)).Ok);
    }

    [Fact]
    public void UzunFirmaAdi60ByteKesilir()
    {
        // A 75-byte company name is cut to MaxCompanyBytes. Byte 4 records the stored length, and
        // decoding returns the first 60 characters.
        var payload = KeyCodec.PayloadOlustur(KeyCodec.TypeNew, 1, new string('x', 75), null);
        Assert.Equal(KeyCodec.MaxCompanyBytes, payload[4]);
        var cozum = KeyCodec.Parse(KeyCodec.Birlestir(payload, new byte[KeyCodec.SignatureLen]));
        Assert.Equal(new string('x', 60), cozum.Company);
    }
}
