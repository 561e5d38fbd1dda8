/*
 * Tests the local barcode catalogue. Barcodes are saved through YerelKaydet and read back through
 * YerelBul and AraAsync. Every test shares the catalogue that Ortam sets up, so the barcodes are
 * kept distinct to stop the tests from interfering with each other.
 */
namespace SktTakip.Tests;

public class KatalogTests
{
    [Fact]
    public async Task YerelKayit_BulunurVeAramaAgaGitmedenYereldenCevaplar()
    {
        BarkodKatalog.YerelKaydet(" 8690000000101 ", " Ayran 200 ml ");
        Assert.Equal("Ayran 200 ml", BarkodKatalog.YerelBul("8690000000101"));

        // AraAsync finds the saved entry and reports YereldenGeldi, which means the local row
        // answered the lookup.
        var sonuc = await BarkodKatalog.AraAsync("8690000000101");
        Assert.True(sonuc.Bulundu);
        Assert.True(sonuc.YereldenGeldi);
        Assert.Equal("Ayran 200 ml", sonuc.UrunAdi);

        // Aynı barkod yeniden kaydedilince ad güncellenir.
        BarkodKatalog.YerelKaydet("8690000000101", "Ayran 300 ml");
        Assert.Equal("Ayran 300 ml", BarkodKatalog.YerelBul("8690000000101"));
    }

    [Fact]
    public void BarkodKurali_YalnizRakamlar_6ile20Arasi()
    {
        // Non-digit characters are removed rather than rejected, so "869-000 0102" is stored as
        // the ten digits "8690000102".
        BarkodKatalog.YerelKaydet("869-000 0102", "Rakamlar alınır");
        Assert.Equal("Rakamlar alınır", BarkodKatalog.YerelBul("8690000102"));

        // Barcodes that are too short or too long are dropped without throwing. The next four
        // asserts show the accepted range is inclusive: 5 and 21 digits give null, while 6 and 20
        // digits are stored.
        BarkodKatalog.YerelKaydet("12345", "Çok kısa");
        BarkodKatalog.YerelKaydet(new string('1', 21), "Çok uzun");
        BarkodKatalog.YerelKaydet("123456", "Altı hane");
        BarkodKatalog.YerelKaydet(new string('2', 20), "Yirmi hane");
        Assert.Null(BarkodKatalog.YerelBul("12345"));
        Assert.Null(BarkodKatalog.YerelBul(new string('1', 21)));
        Assert.Equal("Altı hane", BarkodKatalog.YerelBul("123456"));
        Assert.Equal("Yirmi hane", BarkodKatalog.YerelBul(new string('2', 20)));
    }
}
