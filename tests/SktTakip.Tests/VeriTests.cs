/*
 * Exercises the product table from start to finish and the duplicate signatures. Rows are added,
 * read, updated and deleted through Database. The file path check confirms the data lives under
 * Ortam's temporary root.
 */
namespace SktTakip.Tests;

public class VeriTests
{
    [Fact]
    public void Urun_EklenirGetirilirGuncellenirSilinir()
    {
        Assert.StartsWith(Ortam.Kok, Database.DbDosyaYolu);
        Database.Ekle("8690000000011", "Süt 1 L", "A1", "15.08.2030");
        var u = Database.Tumunu().Single(x => x.Barkod == "8690000000011");
        Assert.Equal(("Süt 1 L", "A1", "15.08.2030"), (u.UrunAdi, u.RafNo, u.SktTarihi));
        // EklenmeTarihi is stored at insert time and parses back to today's date.
        Assert.Equal(DateTime.Today, Helpers.ParseEklenme(u.EklenmeTarihi).Date);

        // Empty strings for barcode and shelf are stored as empty rather than keeping the old
        // values.
        Database.Guncelle(u.Id, "", "Süt 2 L", "", "16.08.2030");
        var g = Database.Getir(u.Id)!;
        Assert.Equal(("", "Süt 2 L", "", "16.08.2030"), (g.Barkod, g.UrunAdi, g.RafNo, g.SktTarihi));

        Database.Sil(u.Id);
        Assert.Null(Database.Getir(u.Id));
        Assert.DoesNotContain(Database.Tumunu(), x => x.Id == u.Id);
    }

    [Fact]
    public void Imza_HarfBuyuklugunuVeBosluklariYokSayar_MevcutImzalardaBulunur()
    {
        // The signature ignores outer spaces and letter case but depends on the date, so the same
        // product with a different expiry date gets a different signature.
        Assert.Equal(Database.Imza(" 123 ", "Ayran ", "01.01.2031"), Database.Imza("123", "ayran", "01.01.2031"));
        Assert.NotEqual(Database.Imza("123", "ayran", "01.01.2031"), Database.Imza("123", "ayran", "02.01.2031"));

        // EkleToplu returns how many rows it inserted. The new row's signature then appears among
        // the existing signatures, even when it is looked up with a lowercase name.
        Assert.Equal(1, Database.EkleToplu(new() { ("555", "Peynir", "B2", "03.03.2031") }));
        Assert.Contains(Database.Imza("555", "peynir", "03.03.2031"), Database.MevcutImzalar());
    }
}
