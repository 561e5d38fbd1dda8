/*
 * These tests check Excel export, the template, import and the main window's bulk load against
 * real .xlsx files written with ClosedXML into the test folder. Sayfa builds a sheet from rows of
 * values, so each test controls the exact cells, headers and types that ExcelHelper.IceriAktar
 * reads. Results are compared through the returned rows, the error list, the summary text and the
 * database.
 */
using ClosedXML.Excel;

namespace SktTakip.Tests;

public class ExcelTests
{
    /// <summary>
    /// A random GUID name keeps files from different tests apart under Ortam.Kok.
    /// </summary>
    private static string GeciciDosya(string uzanti = ".xlsx") => Path.Combine(Ortam.Kok, Guid.NewGuid().ToString("N") + uzanti);

    /// <summary>
    /// Writes each array as one sheet row starting at A1. DateTime and double values keep their
    /// cell type, and everything else is written as text.
    /// </summary>
    private static string Sayfa(params object[][] satirlar)
    {
        var yol = GeciciDosya();
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Urunler");
        for (int r = 0; r < satirlar.Length; r++)
            for (int c = 0; c < satirlar[r].Length; c++)
                ws.Cell(r + 1, c + 1).Value = satirlar[r][c] switch
                {
                    DateTime t => t,
                    double d => d,
                    var v => v.ToString()
                };
        wb.SaveAs(yol);
        return yol;
    }

    [Fact]
    public void DisaAktarilanDosya_AyniSatirlarlaGeriOkunur()
    {
        var urunler = new List<Urun>
        {
            new() { Barkod = "0086900001", UrunAdi = "Süt", RafNo = "A1", SktTarihi = "15.08.2030", EklenmeTarihi = "01.01.2026 10:00" },
            new() { Barkod = "", UrunAdi = "Ekmek", RafNo = "", SktTarihi = "16/08/2030", EklenmeTarihi = "" }
        };
        var yol = GeciciDosya();
        ExcelHelper.DisaAktar(yol, urunler);

        var sonuc = ExcelHelper.IceriAktar(yol);
        Assert.Empty(sonuc.Hatalar);
        Assert.Equal(new[] { ("0086900001", "Süt", "A1", "15.08.2030"), ("", "Ekmek", "", "16/08/2030") }, sonuc.Eklenecek);
    }

    [Fact]
    public void Sablon_IkiOrnekSatiriylaIceriAlinir()
    {
        var yol = GeciciDosya();
        ExcelHelper.SablonOlustur(yol);
        var sonuc = ExcelHelper.IceriAktar(yol);
        Assert.Empty(sonuc.Hatalar);
        Assert.Equal(new[] { "8690000000001", "8690000000002" }, sonuc.Eklenecek.Select(x => x.Barkod));
        // The template's first example expires ten days after today.
        Assert.Equal(DateTime.Today.AddDays(10).ToString("dd.MM.yyyy"), sonuc.Eklenecek[0].Skt);
    }

    [Fact]
    public void Yukleme_YenileriEkler_KayitliVeTekrarlananiAtlar_HatalariSatirNosuylaBildirir()
    {
        Database.Ekle("8690000777001", "Kayıtlı Süt", "A1", "01.02.2031");
        // The sheet's header is row 1, so the empty name is on row 5 and the impossible 31
        // February on row 6, matching the row numbers in the messages.
        var yol = Sayfa(
            new object[] { "Barkod", "Ürün Adı", "Raf No", "SKT Tarihi" },
            new object[] { "8690000777001", "kayıtlı süt ", "A1", "01.02.2031" },
            new object[] { "8690000777002", "Yeni Yoğurt", "B2", "02.02.2031" },
            new object[] { "8690000777002", "Yeni Yoğurt", "B2", "02.02.2031" },
            new object[] { "8690000777003", "", "C3", "03.02.2031" },
            new object[] { "8690000777004", "Bozuk Tarih", "C4", "31.02.2031" },
            new object[] { "", "Barkodsuz Peynir", "", "04.02.2031" });

        using var pencere = new MainForm(new OnlineLicense.Durum { Valid = true, Unlimited = true });
        var ozet = pencere.ExceldenYukle(yol);

        // Six data rows are read. Two are added: the first 777002 and the product without a
        // barcode. Two are skipped: the row matching the stored 777001 despite different case and
        // a trailing space, and the repeated 777002.
        Assert.Contains("Okunan satır: 6", ozet);
        Assert.Contains("Eklenen ürün: 2", ozet);
        Assert.Contains("atlanan: 2", ozet);
        Assert.Contains("Satır 5: Ürün adı boş", ozet);
        Assert.Contains("Satır 6: SKT tarihi okunamadı (31.02.2031)", ozet);
        var kayitlar = Database.Tumunu();
        Assert.Single(kayitlar, u => u.Barkod == "8690000777002");
        Assert.Single(kayitlar, u => u.UrunAdi == "Barkodsuz Peynir");
        Assert.Single(kayitlar, u => u.Barkod == "8690000777001");
        Assert.Equal("Yeni Yoğurt", BarkodKatalog.YerelBul("8690000777002"));
    }

    [Fact]
    public void XlsVeOlmayanDosyaReddedilir()
    {
        var xls = GeciciDosya(".xls");
        File.WriteAllText(xls, "eski");
        // A file with the .xls extension is refused with a single error. A path that does not
        // exist produces a single "Dosya bulunamadı" error.
        Assert.Contains(".xls) desteklenmiyor", Assert.Single(ExcelHelper.IceriAktar(xls).Hatalar));
        Assert.StartsWith("Dosya bulunamadı", Assert.Single(ExcelHelper.IceriAktar(GeciciDosya()).Hatalar));
    }

    [Fact]
    public void SutunlarBasligaGoreBulunur_TarihHucresiVeSeriNoMetneDoner()
    {
        // The headers are in reverse order, so the columns must be found by header text. The SKT
        // is given once as a real date cell and once as an OLE Automation serial number.
        var yol = Sayfa(
            new object[] { "SKT Tarihi", "Raf No", "Ürün Adı", "Barkod" },
            new object[] { new DateTime(2031, 3, 5), "R1", "Tarih Hücreli", "111111" },
            new object[] { new DateTime(2031, 3, 6).ToOADate(), "R2", "Seri Numaralı", "222222" });

        var sonuc = ExcelHelper.IceriAktar(yol);
        Assert.Empty(sonuc.Hatalar);
        // Both forms of the date come out as dd.MM.yyyy text.
        Assert.Equal(new[] { ("111111", "Tarih Hücreli", "R1", "05.03.2031"), ("222222", "Seri Numaralı", "R2", "06.03.2031") }, sonuc.Eklenecek);

        // Başlığı olmayan barkod, varsayılan A sütununu bulunan ürün adından almaz.
        var adVeSkt = Sayfa(new object[] { "Ürün Adı", "SKT" }, new object[] { "Barkodsuz Ayran", "07.03.2031" });
        Assert.Equal(new[] { ("", "Barkodsuz Ayran", "", "07.03.2031") }, ExcelHelper.IceriAktar(adVeSkt).Eklenecek);
    }
}
