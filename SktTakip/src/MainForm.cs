/*
 * Main window that prepares the data folder and builds two tabs: one for entering or editing a
 * product, one for listing every product. On the entry tab, pressing Enter in the barcode box
 * looks up a product name in the catalog. Kaydet then validates the fields and either inserts a
 * row or updates the one whose id is held in duzenlenenId. Duzenle sets that id and FormuTemizle
 * clears it. After every change, the grid is reloaded from the database and sorted by days left.
 * Excel import goes through the public ExceldenYukle, which skips rows whose signature already
 * exists.
 */
namespace SktTakip;

/// <summary>
/// Ana pencere: ürün ekleme/düzenleme, tüm ürünlerin SKT'ye göre listesi, lisans satırı ve tema seçimi.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// License status received from the caller, used by the header line and passed on to the About
    /// dialog.
    /// </summary>
    private readonly OnlineLicense.Durum durum;
    private readonly TabControl sekmeler;
    private readonly TextBox txtBarkod, txtAd, txtRaf, txtSkt;
    private readonly Label lblBilgi;
    private readonly Button btnKaydet, btnVazgec;
    private readonly DataGridView grid;
    /// <summary>
    /// Id of the product being edited, or null when the form is adding a new product; it decides
    /// between update and insert in Kaydet.
    /// </summary>
    private int? duzenlenenId;

    public MainForm(OnlineLicense.Durum durum)
    {
        this.durum = durum;

        // Veri klasörü: eski konumdan taşıma, tablolar, günlük yedek ve barkod katalogu.
        Database.EskiVeriyiTasi();
        Database.Init();
        BarkodKatalog.Init();
        Database.GunlukYedekAl();

        Text = "EvmeDor SKT Takip Sistemi";
        Width = 980; Height = 640;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg;
        Font = Theme.FontBody;

        // ---- Üst şerit: başlık, lisans satırı, Hakkında ve tema ----
        var ust = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Theme.Card };
        ust.Controls.Add(new Label
        {
            Text = "🛒  SKT Takip Sistemi", ForeColor = Theme.TextPrimary, Font = new Font("Segoe UI", 15f, FontStyle.Bold),
            Location = new Point(18, 10), AutoSize = true
        });
        // The license text is computed once here, so the header does not change while the window
        // stays open.
        ust.Controls.Add(new Label
        {
            Text = LisansSatiri(), ForeColor = Theme.TextSecondary, Font = Theme.FontSmall,
            Location = new Point(20, 46), Size = new Size(640, 24)
        });

        var sag = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 310, Padding = new Padding(0, 20, 0, 0) };
        ust.Controls.Add(sag);

        // The button is labelled with the theme it would switch to, and koyuSecili tracks the
        // choice locally. Theme.Koyu itself is not changed, so the current window keeps its colors
        // until the next start.
        var btnTema = Theme.MakeGhostButton(TemaMetni(Theme.Koyu));
        bool koyuSecili = Theme.Koyu;
        btnTema.Click += (s, e) =>
        {
            koyuSecili = !koyuSecili;
            Theme.TercihiKaydet(koyuSecili);
            btnTema.Text = TemaMetni(koyuSecili);
            MessageBox.Show("Tema tercihiniz kaydedildi. Program bir sonraki açılışında yeni temayla açılacak.",
                "Tema", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        sag.Controls.Add(btnTema);

        var btnHakkinda = Theme.MakeGhostButton("ℹ  Hakkında");
        btnHakkinda.Click += (s, e) =>
        {
            using var f = new HakkindaForm(this.durum);
            f.ShowDialog(this);
        };
        sag.Controls.Add(btnHakkinda);

        sekmeler = new TabControl { Dock = DockStyle.Fill, Font = Theme.FontBodyBold };

        // ---- Ürün Ekle ----
        var ekle = new TabPage("Ürün Ekle") { BackColor = Theme.Bg };
        txtBarkod = Alan(ekle, "Barkod (okutun veya yazıp Enter'a basın)", 20);
        txtAd = Alan(ekle, "Ürün Adı", 80);
        txtRaf = Alan(ekle, "Raf No", 140);
        txtSkt = Alan(ekle, "SKT Tarihi (GG.AA.YYYY)", 200);
        // Barkod okuyucular Enter ile biter: katalogda aranır.
        txtBarkod.KeyDown += async (s, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Marks the Enter key as handled so it is not processed further as a key press before
            // the lookup runs.
            e.SuppressKeyPress = true;
            await BarkodAraAsync();
        };

        btnKaydet = Theme.MakeAccentButton("💾  Kaydet");
        btnKaydet.Location = new Point(24, 266);
        btnKaydet.Click += (s, e) => Kaydet();
        ekle.Controls.Add(btnKaydet);

        btnVazgec = Theme.MakeGhostButton("Vazgeç");
        btnVazgec.Location = new Point(174, 266);
        // Hidden until Duzenle puts the form into edit mode; clicking it drops the edit and
        // empties the fields.
        btnVazgec.Visible = false;
        btnVazgec.Click += (s, e) => FormuTemizle();
        ekle.Controls.Add(btnVazgec);

        lblBilgi = new Label { ForeColor = Theme.TextSecondary, Font = Theme.FontBody, Location = new Point(24, 314), Size = new Size(700, 48) };
        ekle.Controls.Add(lblBilgi);
        sekmeler.TabPages.Add(ekle);

        // ---- Tüm Ürünler ----
        var liste = new TabPage("Tüm Ürünler") { BackColor = Theme.Bg };
        grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Theme.Bg,
            Font = Theme.FontBody
        };
        grid.Columns.Add("Id", "Id");
        grid.Columns["Id"]!.Visible = false;
        foreach (var baslik in new[] { "Barkod", "Ürün Adı", "Raf No", "SKT Tarihi", "Kalan Gün", "Eklenme Tarihi" })
            grid.Columns.Add(baslik, baslik);
        // A row index of -1 means the header was double-clicked, which must not start an edit.
        grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Duzenle(); };

        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(6), BackColor = Theme.Bg };
        alt.Controls.Add(Dugme("✏  Düzenle", Duzenle));
        alt.Controls.Add(Dugme("🗑  Sil", Sil));
        alt.Controls.Add(Dugme("📤  Excel'e Aktar", ExceleAktar));
        alt.Controls.Add(Dugme("📄  Şablon İndir", SablonIndir));
        alt.Controls.Add(Dugme("📥  Excel'den Yükle", ExceldenYukle));
        // The Fill grid is added before the Bottom button bar, so the bar claims its strip first
        // and the grid fills the rest.
        liste.Controls.Add(grid);
        liste.Controls.Add(alt);
        sekmeler.TabPages.Add(liste);

        // The same ordering applies here: the top strip is docked first and the tab control fills
        // the space below it.
        Controls.Add(sekmeler);
        Controls.Add(ust);

        ListeyiYenile();
    }

    private static string TemaMetni(bool koyu) => koyu ? "☀  Açık Tema" : "🌙  Koyu Tema";

    /// <summary>
    /// Builds the header text by joining the non-empty parts with bullets. For example, an
    /// unlimited license for "Test Market" with an empty message gives "Lisans sahibi: Test Market
    /// •   Sınırsız lisans". A missing company name shows as "-".
    /// </summary>
    private string LisansSatiri()
    {
        string kalan = durum.Unlimited ? "Sınırsız lisans"
                     : durum.RemainingDays is int g ? $"{g} gün kaldı"
                     : "";
        var parcalar = new[] { "Lisans sahibi: " + (string.IsNullOrWhiteSpace(durum.CompanyName) ? "-" : durum.CompanyName), kalan, durum.Message };
        return string.Join("   •   ", parcalar.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// Adds a caption at height y and a text box 22 pixels below it, and returns the box; callers
    /// space fields 60 pixels apart.
    /// </summary>
    private static TextBox Alan(TabPage sayfa, string etiket, int y)
    {
        sayfa.Controls.Add(new Label { Text = etiket, ForeColor = Theme.TextSecondary, Font = Theme.FontCardTitle, Location = new Point(24, y), AutoSize = true });
        var kutu = new TextBox { Location = new Point(24, y + 22), Width = 420, Font = Theme.FontBody };
        sayfa.Controls.Add(kutu);
        return kutu;
    }

    private static Button Dugme(string metin, Action tik)
    {
        var b = Theme.MakeGhostButton(metin);
        b.Width = 172;
        b.Click += (s, e) => tik();
        return b;
    }

    /// <summary>
    /// Errors are shown in Firebrick, other notices in the accent color; an empty message clears
    /// the line.
    /// </summary>
    private void Bilgi(string mesaj, bool hata)
    {
        lblBilgi.ForeColor = hata ? Color.Firebrick : Theme.Accent;
        lblBilgi.Text = mesaj;
    }

    /// <summary>
    /// If a name is found, it is filled in and focus moves to the shelf field. Otherwise the name
    /// field gets focus so the user can type it.
    /// </summary>
    private async Task BarkodAraAsync()
    {
        Bilgi("Barkod aranıyor…", false);
        var sonuc = await BarkodKatalog.AraAsync(txtBarkod.Text);
        if (sonuc.Bulundu)
        {
            txtAd.Text = sonuc.UrunAdi;
            Bilgi(sonuc.YereldenGeldi ? "Ürün adı bu bilgisayardaki kayıtlardan bulundu." : "Ürün adı ortak ürün havuzundan bulundu.", false);
            txtRaf.Focus();
            return;
        }
        Bilgi("Bu barkod için kayıtlı bir ürün adı bulunamadı. Ürün adını yazın.", false);
        txtAd.Focus();
    }

    private void Kaydet()
    {
        // The barcode and shelf may be empty; only the name and the expiry date are checked before
        // saving.
        string barkod = txtBarkod.Text.Trim(), ad = txtAd.Text.Trim(), raf = txtRaf.Text.Trim(), skt = txtSkt.Text.Trim();
        if (ad.Length == 0)
        {
            Bilgi("Ürün adı boş olamaz.", true);
            txtAd.Focus();
            return;
        }
        // Whatever Helpers.ParseDate cannot read is rejected; the tests show "15.8.2031" failing
        // while "15.08.2031" passes. The trimmed text, not a parsed date, is what gets stored.
        if (Helpers.ParseDate(skt) == null)
        {
            Bilgi("SKT tarihi okunamadı. GG.AA.YYYY biçiminde yazın, örnek: 15.08.2026", true);
            txtSkt.Focus();
            return;
        }

        if (duzenlenenId is int id) Database.Guncelle(id, barkod, ad, raf, skt);
        else Database.Ekle(barkod, ad, raf, skt);
        // Each save, whether an insert or an update, offers the barcode and name pair to the
        // catalog.
        BarkodKatalog.KatkidaBulun(barkod, ad);

        // The message must be built before FormuTemizle, because that call resets duzenlenenId and
        // would turn every update into "kaydedildi".
        string mesaj = duzenlenenId == null ? $"\"{ad}\" kaydedildi." : $"\"{ad}\" güncellendi.";
        FormuTemizle();
        Bilgi(mesaj, false);
        ListeyiYenile();
    }

    private void FormuTemizle()
    {
        duzenlenenId = null;
        txtBarkod.Clear(); txtAd.Clear(); txtRaf.Clear(); txtSkt.Clear();
        btnKaydet.Text = "💾  Kaydet";
        btnVazgec.Visible = false;
        Bilgi("", false);
        txtBarkod.Focus();
    }

    /// <summary>
    /// Shown rows are rebuilt from the database on each call; existing rows are cleared first, so
    /// the grid never shows duplicates.
    /// </summary>
    private void ListeyiYenile()
    {
        // Kalan güne göre en yakın önce; tarihi okunamayanlar en sonda, eşitlerde en yeni eklenen önce.
        var siralama = Database.Tumunu()
            .Select(u => (Urun: u, Kalan: Helpers.GunKaldi(u.SktTarihi)))
            .OrderBy(x => x.Kalan ?? int.MaxValue)
            .ThenByDescending(x => Helpers.ParseEklenme(x.Urun.EklenmeTarihi));

        grid.Rows.Clear();
        foreach (var (u, kalan) in siralama)
        {
            int i = grid.Rows.Add(u.Id, u.Barkod, u.UrunAdi, u.RafNo, u.SktTarihi, kalan?.ToString() ?? "?", u.EklenmeTarihi);
            // Lifted comparisons on a null count are false, so "?" rows stay uncolored. Negative
            // counts are painted as expired, 0 to 7 as near (7 is colored, 8 is not), and larger
            // counts keep the default color.
            if (kalan < 0) grid.Rows[i].DefaultCellStyle.BackColor = Theme.Gecmis;
            else if (kalan <= 7) grid.Rows[i].DefaultCellStyle.BackColor = Theme.Yaklasan;
        }
    }

    /// <summary>
    /// Returns null when no row is current or the hidden Id cell does not hold an int.
    /// </summary>
    private int? SeciliId() => grid.CurrentRow?.Cells["Id"].Value as int?;

    private void Duzenle()
    {
        // Stops quietly if nothing is selected or the record no longer exists. Otherwise it loads
        // the record into the entry tab and switches to it.
        if (SeciliId() is not int id || Database.Getir(id) is not Urun u) return;
        duzenlenenId = u.Id;
        txtBarkod.Text = u.Barkod; txtAd.Text = u.UrunAdi; txtRaf.Text = u.RafNo; txtSkt.Text = u.SktTarihi;
        btnKaydet.Text = "💾  Güncelle";
        btnVazgec.Visible = true;
        Bilgi("Düzenleme: değişiklikleri yapıp Güncelle'ye basın.", false);
        sekmeler.SelectedIndex = 0;
    }

    private void Sil()
    {
        if (SeciliId() is not int id) return;
        // CurrentRow cannot be null here, because SeciliId returned an id from it.
        var ad = grid.CurrentRow!.Cells["Ürün Adı"].Value;
        if (MessageBox.Show($"\"{ad}\" silinsin mi?", "Ürünü Sil", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        Database.Sil(id);
        ListeyiYenile();
    }

    // ---- Excel ----

    private static string? KayitYeri(string dosyaAdi)
    {
        using var d = new SaveFileDialog { Filter = "Excel dosyası (*.xlsx)|*.xlsx", FileName = dosyaAdi };
        return d.ShowDialog() == DialogResult.OK ? d.FileName : null;
    }

    private void ExceleAktar()
    {
        // The suggested file name carries today's date, for example SKT_Urunler_2026-03-05.xlsx.
        if (KayitYeri($"SKT_Urunler_{DateTime.Now:yyyy-MM-dd}.xlsx") is not string yol) return;
        var urunler = Database.Tumunu();
        ExcelHelper.DisaAktar(yol, urunler);
        MessageBox.Show($"{urunler.Count} ürün Excel'e aktarıldı:\n{yol}", "Excel'e Aktar", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void SablonIndir()
    {
        if (KayitYeri("SKT_Yukleme_Sablonu.xlsx") is not string yol) return;
        ExcelHelper.SablonOlustur(yol);
        MessageBox.Show($"Şablon kaydedildi:\n{yol}\n\nDoldurduktan sonra 'Excel'den Yükle' ile yükleyin.", "Şablon İndir", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ExceldenYukle()
    {
        using var d = new OpenFileDialog { Filter = "Excel dosyası (*.xlsx;*.xls)|*.xlsx;*.xls" };
        if (d.ShowDialog() != DialogResult.OK) return;
        MessageBox.Show(ExceldenYukle(d.FileName), "Excel'den Yükle", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Dosyayı okur; kayıtlı olanları ve dosyada tekrar edenleri atlayıp kalanları toplu ekler. Dönüş: özet metni.</summary>
    public string ExceldenYukle(string dosyaYolu)
    {
        var sonuc = ExcelHelper.IceriAktar(dosyaYolu);
        var imzalar = Database.MevcutImzalar();
        var eklenecek = new List<(string Barkod, string UrunAdi, string Raf, string Skt)>();
        int atlanan = 0;
        foreach (var (barkod, ad, raf, skt) in sonuc.Eklenecek)
        {
            // The set starts with the signatures already in the database. HashSet.Add returns
            // false both for those and for a row repeated earlier in the same file, so both count
            // as skipped.
            if (!imzalar.Add(Database.Imza(barkod, ad, skt))) { atlanan++; continue; }
            eklenecek.Add((barkod, ad, raf, skt));
        }

        // The reported added count is what EkleToplu returns; the same filtered list is then given
        // to the catalog.
        int eklenen = Database.EkleToplu(eklenecek);
        BarkodKatalog.KatkidaBulunToplu(eklenecek);
        ListeyiYenile();

        var ozet = $"Okunan satır: {sonuc.OkunanSatir}\nEklenen ürün: {eklenen}\nZaten kayıtlı olduğu için atlanan: {atlanan}";
        if (sonuc.Hatalar.Count > 0)
        {
            // At most ten errors are listed. For example, 13 errors give the first ten plus "… ve
            // 3 hata daha.".
            const int enFazla = 10;
            ozet += "\n\nHatalar:\n" + string.Join("\n", sonuc.Hatalar.Take(enFazla));
            if (sonuc.Hatalar.Count > enFazla) ozet += $"\n… ve {sonuc.Hatalar.Count - enFazla} hata daha.";
        }
        return ozet;
    }
}
