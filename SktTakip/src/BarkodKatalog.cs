/*
 * Maps digit-only barcodes to product names, keeping a barkod_katalog table in the same SQLite
 * file as Database as a cache in front of a shared HTTP pool. AraAsync reads the local table
 * first, asks the server only on a miss, and writes any server hit back locally. KatkidaBulun and
 * KatkidaBulunToplu save locally first, then post to the pool on a discarded background task, but
 * only when an active license key exists. Each entry point cleans the barcode with Temizle first,
 * and database and network errors are swallowed into empty or not-found results.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SktTakip;

/// <summary>
/// Barkod ↔ ürün adı eşleme katalogu. Okunan barkodda ürün sorulmadan önce buradan bakılır:
/// önce bu bilgisayardaki yerel kopya, yoksa ortak havuz api.urun-tarih.example/api/barcode.
/// Sunucuda ne yazıyorsa o; eşleşme yoksa Bulundu=false döner (tahmin/sanal veri yok).
/// Bulunan ve girilen isimler, lisans anahtarı varsa fire-and-forget ortak havuza gönderilir —
/// asla UI'ı bekletmez, ağ/hata durumu çağrana geri dönmez.
/// </summary>
public static class BarkodKatalog
{
    /// <summary>
    /// Five-second timeout shared by the single lookup and the single contribution; the batch post
    /// uses its own 30 seconds.
    /// </summary>
    private static readonly TimeSpan ZamanAsimi = TimeSpan.FromSeconds(5);

    /// <summary>Ürün-tarih servisinin kök adresi (barkod havuzu ve güncelleme); SKT_URUN_TARIH_SUNUCUSU ile değişir.</summary>
    public static readonly string UrunTarihSunucusu = Environment.GetEnvironmentVariable("SKT_URUN_TARIH_SUNUCUSU") ?? "https://api.urun-tarih.example";

    // ---- Yerel kopya (yerel veritabanındaki barkod_katalog tablosu) ----

    public static void Init()
    {
        try
        {
            // Opens the file whose path Database builds, so this table sits beside urunler. A
            // failure here is ignored; later reads then return null through their own catch.
            using var conn = new SqliteConnection($"Data Source={Database.DbDosyaYolu}");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS barkod_katalog (
                        barkod TEXT PRIMARY KEY,
                        urun_adi TEXT NOT NULL,
                        guncelleme TEXT NOT NULL
                    )";
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    public static string? YerelBul(string? barkod)
    {
        barkod = Temizle(barkod);
        if (string.IsNullOrEmpty(barkod)) return null;
        try
        {
            using var conn = new SqliteConnection($"Data Source={Database.DbDosyaYolu}");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT urun_adi FROM barkod_katalog WHERE barkod = $b";
            cmd.Parameters.AddWithValue("$b", barkod);
            // ExecuteScalar gives null when no row matches, and the as-cast passes that on as a
            // null result.
            return cmd.ExecuteScalar() as string;
        }
        catch { return null; }
    }

    public static void YerelKaydet(string? barkod, string? urunAdi)
    {
        barkod = Temizle(barkod);
        urunAdi = (urunAdi ?? "").Trim();
        if (string.IsNullOrEmpty(barkod) || string.IsNullOrEmpty(urunAdi)) return;
        try
        {
            using var conn = new SqliteConnection($"Data Source={Database.DbDosyaYolu}");
            conn.Open();
            var cmd = conn.CreateCommand();
            // Upsert keyed on barkod: saving a known barcode again replaces its name and refreshes
            // the UTC round-trip timestamp instead of failing on the primary key.
            cmd.CommandText = @"
                    INSERT INTO barkod_katalog (barkod, urun_adi, guncelleme)
                    VALUES ($b, $ad, $t)
                    ON CONFLICT(barkod) DO UPDATE SET urun_adi = excluded.urun_adi, guncelleme = excluded.guncelleme";
            cmd.Parameters.AddWithValue("$b", barkod);
            cmd.Parameters.AddWithValue("$ad", urunAdi);
            cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    // ---- Arama: önce yerel, yoksa ortak havuz ----

    public class Sonuc
    {
        public bool Bulundu;
        public string UrunAdi = "";
        public bool YereldenGeldi;
    }

    public static async Task<Sonuc> AraAsync(string? barkod)
    {
        barkod = Temizle(barkod);
        if (string.IsNullOrEmpty(barkod)) return new Sonuc { Bulundu = false };

        var yerel = YerelBul(barkod);
        // A local hit answers without any network call and is marked YereldenGeldi.
        if (!string.IsNullOrEmpty(yerel))
            return new Sonuc { Bulundu = true, UrunAdi = yerel!, YereldenGeldi = true };

        try
        {
            using var http = new HttpClient { Timeout = ZamanAsimi };
            // Temizle leaves only digits, so the barcode is placed in the URL path without
            // escaping.
            using var yanit = await http.GetAsync($"{UrunTarihSunucusu}/api/barcode/{barkod}");
            if (!yanit.IsSuccessStatusCode) return new Sonuc { Bulundu = false };
            using var document = JsonDocument.Parse(await yanit.Content.ReadAsStringAsync());
            var kok = document.RootElement;
            // The server must send JSON true under bulundu. A missing flag or false means not
            // found, and a non-boolean value makes GetBoolean throw, which ends in the catch.
            if (!(kok.TryGetProperty("bulundu", out var b) && b.GetBoolean())) return new Sonuc { Bulundu = false };
            var urunAdi = kok.TryGetProperty("urunAdi", out var a) ? a.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(urunAdi)) return new Sonuc { Bulundu = false };
            YerelKaydet(barkod, urunAdi); // bir sonraki bulmada ağ gitmesin
            return new Sonuc { Bulundu = true, UrunAdi = urunAdi, YereldenGeldi = false };
        }
        catch { return new Sonuc { Bulundu = false }; }
    }

    // ---- Katkı (fire-and-forget) ----

    public static void KatkidaBulun(string? barkod, string? urunAdi)
    {
        barkod = Temizle(barkod);
        urunAdi = (urunAdi ?? "").Trim();
        // Blank input, or a barcode rejected by Temizle, is dropped before anything is stored or
        // sent.
        if (string.IsNullOrEmpty(barkod) || string.IsNullOrEmpty(urunAdi)) return;
        // Önce yerel — ortak havuza hiç ulaşılamasa bile bir sonraki tarama kendi aygıtında bulur.
        YerelKaydet(barkod, urunAdi);
        var lisans = OnlineLicense.AktifAnahtariOku();
        if (string.IsNullOrEmpty(lisans)) return;
        // The task is discarded, so the method returns at once; the POST status and any error
        // never reach the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                var payload = JsonSerializer.Serialize(new { barkod, urunAdi, lisansAnahtari = lisans });
                using var http = new HttpClient { Timeout = ZamanAsimi };
                var icerik = new StringContent(payload, Encoding.UTF8, "application/json");
                await http.PostAsync(UrunTarihSunucusu + "/api/barcode", icerik);
            }
            catch { /* sessiz — katkı gitmediyse yerel kopya zaten kaydedildi */ }
        });
    }

    public static void KatkidaBulunToplu(List<(string Barkod, string UrunAdi, string Raf, string Skt)> urunler)
    {
        if (urunler == null || urunler.Count == 0) return;
        var gonderilecek = new List<object>();
        // Rows whose barcode or name fails cleaning are skipped. Each valid row is saved locally
        // on its own connection and queued as a barkod and urunAdi pair, so Raf and Skt are not
        // sent.
        foreach (var u in urunler)
        {
            var b = Temizle(u.Barkod);
            var a = (u.UrunAdi ?? "").Trim();
            if (string.IsNullOrEmpty(b) || string.IsNullOrEmpty(a)) continue;
            YerelKaydet(b, a);
            gonderilecek.Add(new { barkod = b, urunAdi = a });
        }
        if (gonderilecek.Count == 0) return;
        var lisans = OnlineLicense.AktifAnahtariOku();
        if (string.IsNullOrEmpty(lisans)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // All valid rows go in one request together with the license key, with a longer
                // timeout than single contributions.
                var payload = JsonSerializer.Serialize(new { lisansAnahtari = lisans, urunler = gonderilecek });
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var icerik = new StringContent(payload, Encoding.UTF8, "application/json");
                await http.PostAsync(UrunTarihSunucusu + "/api/barcode/batch", icerik);
            }
            catch { /* sessiz */ }
        });
    }

    /// <summary>
    /// Keeps only digit characters and accepts 6 to 20 of them; otherwise it returns an empty
    /// string. For example, "12-34 567" becomes "1234567" (7 digits, kept), while "A12" leaves "12"
    /// and is rejected as too short.
    /// </summary>
    private static string Temizle(string? barkod)
    {
        if (string.IsNullOrWhiteSpace(barkod)) return "";
        var sb = new StringBuilder();
        foreach (var ch in barkod.Trim())
            if (char.IsDigit(ch)) sb.Append(ch);
        var temiz = sb.ToString();
        if (temiz.Length < 6 || temiz.Length > 20) return "";
        return temiz;
    }
}
