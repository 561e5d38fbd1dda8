using System;

namespace SktTakip.Licensing;

/// <summary>
/// Üretici tarafı anahtar oluşturma modeli:
///   1) Normal anahtar — tam binary blok + imza, Base32 kopyalanabilir metin.
///   2) Uzatma anahtarı — aynı imzalı blok, referansı müşterinin ana anahtarının
///      parmak izidir; BU SAYEDE YALNIZCA O ANA ANAHTARA AİT BİR UZATMA ANAHTARI
///      KABUL EDİLİR.
/// </summary>
public static class LicenseGenerator
{
    /// <summary>
    /// Same limit as LicenseManager.MaxDays; a key above it is signed fine but ReadKey rejects it.
    /// </summary>
    private const int MaxDays = 36500; // 100 yıl üst sınırı

    public static string YeniAnahtar(int gun, string firmaAdi, string parola)
    {
        Dogrula(gun, firmaAdi);
        // Zero days means an unlimited licence when activated.
        var payload = KeyCodec.PayloadOlustur(KeyCodec.TypeNew, gun, firmaAdi.Trim(), null);
        var imza = LicenseCrypto.Imzala(payload, parola);
        return KeyCodec.Birlestir(payload, imza);
    }

    /// <summary>
    /// Müşterinin sizden aldığı MEVCUT ANA ANAHTAR'a doğrudan bağlanan uzatma anahtarı.
    /// Bu anahtarı taşıyan referans alanı, programda hiçbir sunucu erişimi olmadan
    /// "yalnızca bu anahtara ait uzatma kabul edilir" kuralının uygulanabilmesini
    /// sağlar. Türü 1 (uzatma) işaretlidir.
    /// </summary>
    public static string UzatmaAnahtari(int gun, string mevcutAnaAnahtar, string parola, out string firmaAdi)
    {
        firmaAdi = "";
        // Extensions skip the company check because the company is copied from the main key.
        if (gun < 0 || gun > MaxDays)
            throw new ArgumentException($"Gün sayısı 0 ile {MaxDays} arasında olmalıdır.");

        // The main key is checked against the embedded public key, so the vendor build must
        // contain the public key that matches the private key file.
        var cozum = KeyCodec.Parse(mevcutAnaAnahtar);
        if (!cozum.Ok)
            throw new ArgumentException("Girilen mevcut anahtar okunamadı. Müşterinin ANA anahtarını yapıştırın.");
        // Referans, yalnızca SİZİN ürettiğiniz bir anahtara bağlanabilir: anahtarın
        // kendi imzası doğrulanır. Sahte bir anahtarın parmak izini referans olarak
        // kullanarak uzatma üretilemez.
        if (!LicenseCrypto.Dogrula(cozum.Payload, cozum.Signature))
            throw new ArgumentException("Bu anahtar sizin özel anahtarınızla üretilmemiş (imza doğrulanamadı). Doğru anahtarı yapıştırdığınızdan ve doğru özel anahtar dosyasını kullandığınızdan emin olun.");
        if (cozum.Type == KeyCodec.TypeExtension)
            throw new ArgumentException("Uzatma anahtarı referans olarak kullanılamaz. Müşterinin ilk aldığı ANA anahtarı yapıştırın.");

        firmaAdi = cozum.Company;
        // The reference is the fingerprint of the text as pasted after normalizing, so it matches
        // the main key stored on the customer machine.
        var payload = KeyCodec.PayloadOlustur(KeyCodec.TypeExtension, gun, cozum.Company, KeyCodec.ParmakIziBytes(mevcutAnaAnahtar));
        var imza = LicenseCrypto.Imzala(payload, parola);
        return KeyCodec.Birlestir(payload, imza);
    }

    private static void Dogrula(int gun, string firmaAdi)
    {
        if (gun < 0 || gun > MaxDays)
            throw new ArgumentException($"Gün sayısı 0 ile {MaxDays} arasında olmalıdır.");
        if (string.IsNullOrWhiteSpace(firmaAdi))
            throw new ArgumentException("Firma adı boş olamaz.");
    }
}
