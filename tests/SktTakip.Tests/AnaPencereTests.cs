/*
 * These tests build and show the main window and the license dialog directly, then drive them by
 * clicking buttons and setting control values. Results are checked through the grid, the text
 * boxes and the Database and BarkodKatalog helpers. Controls are located by walking the control
 * tree and matching button text, so these tests depend on the order in which the forms add their
 * controls and on their button captions.
 */
using Microsoft.Data.Sqlite;

namespace SktTakip.Tests;

// Pencereler lisans denetiminin arkasında, doğrudan oluşturulur (X ekranı gerekir).
public class AnaPencereTests
{
    private static MainForm Pencere()
    {
        // A valid, unlimited status is passed, so the window opens as if licensing had succeeded.
        var f = new MainForm(new OnlineLicense.Durum { Valid = true, Unlimited = true, CompanyName = "Test Market" });
        // Show creates the window handles and runs the layout, so the grid and controls behave as
        // they would on screen.
        f.Show();
        return f;
    }

    /// <summary>
    /// Collects the matching controls depth first, in Controls order. For MainForm, the tab control
    /// is added before the top strip, so the four entry boxes come first, in the order barcode,
    /// name, shelf, SKT.
    /// </summary>
    private static List<T> Kontroller<T>(Control kok) where T : Control =>
        kok.Controls.Cast<Control>().SelectMany(c => (c is T t ? new List<T> { t } : new List<T>()).Concat(Kontroller<T>(c))).ToList();

    /// <summary>
    /// Single throws when no button or more than one button contains the text, so each caption
    /// fragment used must be unique in the window.
    /// </summary>
    private static Button Dugme(Control kok, string metin) => Kontroller<Button>(kok).Single(b => b.Text.Contains(metin));

    [Fact]
    public void Acilis_VeriKlasorunuHazirlar_GunlukYedekAlir()
    {
        using var f = Pencere();
        // The constructor is expected to leave a copy named with today's date in a Yedekler folder
        // next to the database file.
        var yedek = Path.Combine(Path.GetDirectoryName(Database.DbDosyaYolu)!, "Yedekler", $"skt_takip_{DateTime.Now:yyyy-MM-dd}.db");
        Assert.True(File.Exists(yedek));
    }

    [Fact]
    public void UrunEkle_AdVeTarihDenetlenir_KaydedilirVeKatalogaGirer()
    {
        using var f = Pencere();
        var kutular = Kontroller<TextBox>(f); // Barkod, Ürün Adı, Raf No, SKT Tarihi
        var kaydet = Dugme(f, "Kaydet");
        void Gir(string ad, string skt)
        {
            kutular[0].Text = "8690000888001"; kutular[1].Text = ad; kutular[2].Text = "R9"; kutular[3].Text = skt;
            kaydet.PerformClick();
        }

        // The first call has a blank name and the second a single-digit month; both must be
        // rejected without saving.
        Gir("  ", "15.08.2031");
        Gir("Form Sütü", "15.8.2031");
        Assert.DoesNotContain(Database.Tumunu(), u => u.Barkod == "8690000888001");

        Gir("Form Sütü", "15.08.2031");
        Assert.Single(Database.Tumunu(), u => u.Barkod == "8690000888001" && u.UrunAdi == "Form Sütü" && u.RafNo == "R9");
        Assert.Equal("Form Sütü", BarkodKatalog.YerelBul("8690000888001"));
        // A successful save runs FormuTemizle, which empties all four boxes.
        Assert.All(kutular, k => Assert.Equal("", k.Text));
    }

    [Fact]
    public void Liste_KalanGuneGoreSiralanir_GecmisVeYaklasanIsaretlenir_DuzenlemeKaydedilir()
    {
        string Gun(int g) => DateTime.Today.AddDays(g).ToString("dd.MM.yyyy");
        // The records are inserted before the window is created, because the constructor's
        // ListeyiYenile is what fills the grid.
        Database.Ekle("777001", "Okunamaz", "", "yakında");
        Database.Ekle("777002", "Uzak", "", Gun(30));
        Database.Ekle("777003", "Geçmiş", "", Gun(-2));
        Database.Ekle("777004", "Yakın Eski", "", Gun(3));
        Database.Ekle("777005", "Yakın Yeni", "", Gun(3));
        using (var baglanti = new SqliteConnection($"Data Source={Database.DbDosyaYolu}"))
        {
            baglanti.Open();
            var komut = baglanti.CreateCommand();
            // Backdating 777004 makes it older than 777005, so among the two 3-day items the newer
            // one, Yakın Yeni, must come first.
            komut.CommandText = "UPDATE urunler SET eklenme_tarihi = $t WHERE barkod = $b";
            komut.Parameters.AddWithValue("$t", "01.01.2020 10:00");
            komut.Parameters.AddWithValue("$b", "777004");
            komut.ExecuteNonQuery();
        }

        using var f = Pencere();
        var grid = Kontroller<DataGridView>(f).Single();
        var satirlar = grid.Rows.Cast<DataGridViewRow>().Where(r => ((string)r.Cells["Barkod"].Value).StartsWith("77700")).ToList();
        // Expected order: -2 days first, then the two 3-day items, then 30 days, and the
        // unreadable "yakında" last as "?".
        Assert.Equal(new[] { "Geçmiş", "Yakın Yeni", "Yakın Eski", "Uzak", "Okunamaz" }, satirlar.Select(r => (string)r.Cells["Ürün Adı"].Value));
        Assert.Equal(new[] { "-2", "3", "3", "30", "?" }, satirlar.Select(r => (string)r.Cells["Kalan Gün"].Value));
        Assert.Equal(Theme.Gecmis, satirlar[0].DefaultCellStyle.BackColor);
        Assert.Equal(Theme.Yaklasan, satirlar[1].DefaultCellStyle.BackColor);
        // At 30 days the row keeps the default color, whose Color value is empty.
        Assert.True(satirlar[3].DefaultCellStyle.BackColor.IsEmpty);

        Kontroller<TabControl>(f).Single().SelectedIndex = 1;
        // Making the Uzak row current is what SeciliId reads when Düzenle is clicked.
        grid.CurrentCell = satirlar[3].Cells["Ürün Adı"];
        Dugme(f, "Düzenle").PerformClick();
        var kutular = Kontroller<TextBox>(f);
        Assert.Equal(new[] { "777002", "Uzak", "", Gun(30) }, kutular.Select(k => k.Text));
        kutular[1].Text = "Uzak Düzeltilmiş";
        Dugme(f, "Güncelle").PerformClick();
        var id = Database.Tumunu().Single(u => u.Barkod == "777002").Id;
        Assert.Equal("Uzak Düzeltilmiş", Database.Getir(id)!.UrunAdi);
        // A single record with that barcode shows the edit updated the existing row and did not
        // insert a new one.
        Assert.Equal(1, Database.Tumunu().Count(u => u.Barkod == "777002"));
    }

    [Fact]
    public void AnahtarEkrani_BosAnahtardaAcikKalirVeNedeniniGosterir()
    {
        using var f = new LicenseForm("Başlık", "Alt başlık");
        f.Show();
        ((Button)f.AcceptButton).PerformClick();
        // The status label is the last Label added to the dialog, so it holds the reason the empty
        // key was refused.
        Assert.Contains("boş olamaz", Kontroller<Label>(f).Last().Text);
        Assert.Null(f.SonucDurum);
        Assert.True(f.Visible);
    }
}
