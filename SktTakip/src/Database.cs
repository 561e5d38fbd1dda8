/*
 * Stores tracked products in the urunler table of a SQLite file under the user's local application
 * data folder, and keeps daily copies of that file. EskiVeriyiTasi copies only while no database
 * exists at the new path, so it must run before Init, which creates that file. Every CRUD method
 * opens its own short-lived connection through ConnString. EkleToplu inserts many rows in one
 * transaction, and Imza with MevcutImzalar lets an import skip rows already present. Only the
 * migration and backup helpers catch errors; the rest let them reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SktTakip;

/// <summary>
/// One urunler row; Barkod, RafNo and EklenmeTarihi read back as empty strings when their column is
/// NULL, and both dates stay as text.
/// </summary>
public class Urun
{
    public int Id;
    public string Barkod;
    public string UrunAdi;
    public string RafNo;
    public string SktTarihi;
    public string EklenmeTarihi;
}

public static class Database
{
    // Veri, yazma izni her zaman olan LocalAppData altındaki klasörde durur (klasör yoksa oluşturulur).
    // Exenin yanında eski bir "skt_takip.db" varsa EskiVeriyiTasi ile bir kereliğine yeni konuma kopyalanır.
    private static string VeriKlasoru
    {
        get
        {
            // The folder is created if missing on every access, so any path built from it can be
            // opened even on first run.
            var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvmeDor", "SktTakip");
            Directory.CreateDirectory(klasor);
            return klasor;
        }
    }

    private static string DbPath => Path.Combine(VeriKlasoru, "skt_takip.db");
    private static string ConnString => $"Data Source={DbPath}";

    public static string DbDosyaYolu => DbPath;

    /// <summary>Eski "exenin yanındaki skt_takip.db" konumundan tek seferlik taşıma — birden fazla çağrılırsa hiçbir şey yapmaz.</summary>
    public static void EskiVeriyiTasi()
    {
        try
        {
            // Once the new database exists the copy is skipped, which makes repeat calls no-ops;
            // the old file is copied, not moved, and stays where it was.
            if (File.Exists(DbPath)) return;
            var eskiYol = Path.Combine(AppContext.BaseDirectory, "skt_takip.db");
            if (!File.Exists(eskiYol)) return;
            File.Copy(eskiYol, DbPath);
        }
        catch { }
    }

    /// <summary>Açılışta bir kez, en fazla son 30 kopyayı tutarak veri klasöründeki Yedekler altına alınan yedek kopya.
    /// Aynı güne ikinci kez açılırsa dosyayı ezmez (zaten varsa hiçbir şey yapmaz).</summary>
    public static void GunlukYedekAl()
    {
        try
        {
            if (!File.Exists(DbPath)) return;
            var yedekKlasoru = Path.Combine(VeriKlasoru, "Yedekler");
            Directory.CreateDirectory(yedekKlasoru);
            // Named by local date, so there is one backup per day; a second start on the same day
            // keeps the first copy.
            var bugunku = Path.Combine(yedekKlasoru, $"skt_takip_{DateTime.Now:yyyy-MM-dd}.db");
            if (!File.Exists(bugunku)) File.Copy(DbPath, bugunku);

            // Files are sorted newest first by creation time and every file after the 30th is
            // deleted. A file that cannot be removed stays and is tried again at the next run.
            foreach (var eski in new DirectoryInfo(yedekKlasoru).GetFiles("skt_takip_*.db")
                .OrderByDescending(f => f.CreationTime).Skip(30))
            {
                try { eski.Delete(); } catch { }
            }
        }
        catch { }
    }

    public static void Init()
    {
        // Unlike the migration and backup helpers, errors here are not caught.
        using var conn = new SqliteConnection(ConnString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS urunler (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    barkod TEXT,
                    urun_adi TEXT NOT NULL,
                    raf_no TEXT,
                    skt_tarihi TEXT NOT NULL,
                    eklenme_tarihi TEXT
                )";
        cmd.ExecuteNonQuery();
    }

    public static void Ekle(string barkod, string ad, string raf, string skt)
    {
        using var conn = new SqliteConnection(ConnString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO urunler (barkod, urun_adi, raf_no, skt_tarihi, eklenme_tarihi)
                                 VALUES ($barkod, $ad, $raf, $skt, $ekl)";
        cmd.Parameters.AddWithValue("$barkod", barkod ?? "");
        cmd.Parameters.AddWithValue("$ad", ad);
        cmd.Parameters.AddWithValue("$raf", raf ?? "");
        cmd.Parameters.AddWithValue("$skt", skt);
        // The added time is stored as day.month.year hours:minutes text in local time, unlike the
        // UTC round-trip format used by the barcode catalog.
        cmd.Parameters.AddWithValue("$ekl", DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Tek bağlantı/transaction içinde toplu ekleme (Excel içe aktar).
    /// Dönüş: başarıyla eklenen satır sayısı.</summary>
    public static int EkleToplu(List<(string Barkod, string UrunAdi, string Raf, string Skt)> items)
    {
        if (items == null || items.Count == 0) return 0;
        using var conn = new SqliteConnection(ConnString);
        conn.Open();
        // All rows share one transaction; if any insert throws, the transaction is disposed
        // without Commit, none of the rows remain, and the exception reaches the caller.
        using var tx = conn.BeginTransaction();
        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO urunler (barkod, urun_adi, raf_no, skt_tarihi, eklenme_tarihi)
                                 VALUES ($barkod, $ad, $raf, $skt, $ekl)";
        // The parameters are created once and only their values change per row, so one command
        // serves the whole list.
        var pBarkod = cmd.CreateParameter(); pBarkod.ParameterName = "$barkod"; cmd.Parameters.Add(pBarkod);
        var pAd = cmd.CreateParameter(); pAd.ParameterName = "$ad"; cmd.Parameters.Add(pAd);
        var pRaf = cmd.CreateParameter(); pRaf.ParameterName = "$raf"; cmd.Parameters.Add(pRaf);
        var pSkt = cmd.CreateParameter(); pSkt.ParameterName = "$skt"; cmd.Parameters.Add(pSkt);
        var pEkl = cmd.CreateParameter(); pEkl.ParameterName = "$ekl"; cmd.Parameters.Add(pEkl);
        // Every row in the batch gets the same added timestamp.
        var ekl = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
        int eklenen = 0;
        foreach (var it in items)
        {
            pBarkod.Value = it.Barkod ?? "";
            pAd.Value = it.UrunAdi;
            pRaf.Value = it.Raf ?? "";
            pSkt.Value = it.Skt;
            pEkl.Value = ekl;
            cmd.ExecuteNonQuery();
            // A failed insert aborts the whole batch, so whenever the method returns, this count
            // equals items.Count.
            eklenen++;
        }
        tx.Commit();
        return eklenen;
    }

    /// <summary>Excel içe aktarma çift eklemeyi önlemek için mevcut kayıtların (barkod, ürün, SKT) imza kümesi.</summary>
    public static string Imza(string? barkod, string ad, string skt)
        => $"{(barkod ?? "").Trim().ToLowerInvariant()}|{(ad ?? "").Trim().ToLowerInvariant()}|{(skt ?? "").Trim()}";

    public static HashSet<string> MevcutImzalar()
    {
        var set = new HashSet<string>();
        using var conn = new SqliteConnection(ConnString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT barkod, urun_adi, skt_tarihi FROM urunler";
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(Imza(r.IsDBNull(0) ? "" : r.GetString(0), r.GetString(1), r.GetString(2)));
        return set;
    }

    public static void Guncelle(int id, string barkod, string ad, string raf, string skt)
    {
        using var conn = new SqliteConnection(ConnString);
        conn.Open();
        var cmd = conn.CreateCommand();
        // Rewrites every editable column, leaves eklenme_tarihi as it was, and does nothing
        // without error when the id is unknown.
        cmd.CommandText = @"UPDATE urunler
                                   SET barkod = $barkod, urun_adi = $ad, raf_no = $raf, skt_tarihi = $skt
                                 WHERE id = $id";
        cmd.Parameters.AddWithValue("$barkod", barkod ?? "");
        cmd.Parameters.AddWithValue("$ad", ad);
        cmd.Parameters.AddWithValue("$raf", raf ?? "");
        cmd.Parameters.AddWithValue("$skt", skt);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public static Urun? Getir(int id)
    {
        using var conn = new SqliteConnection(ConnString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, barkod, urun_adi, raf_no, skt_tarihi, eklenme_tarihi FROM urunler WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // An unknown id gives null instead of an exception.
        if (!r.Read()) return null;
        return new Urun
        {
            Id = r.GetInt32(0),
            Barkod = r.IsDBNull(1) ? "" : r.GetString(1),
            UrunAdi = r.GetString(2),
            RafNo = r.IsDBNull(3) ? "" : r.GetString(3),
            SktTarihi = r.GetString(4),
            EklenmeTarihi = r.IsDBNull(5) ? "" : r.GetString(5)
        };
    }

    public static void Sil(int id)
    {
        using var conn = new SqliteConnection(ConnString);
        conn.Open();
        var cmd = conn.CreateCommand();
        // Deleting an id that does not exist affects no rows and raises no error.
        cmd.CommandText = "DELETE FROM urunler WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public static List<Urun> Tumunu()
    {
        var liste = new List<Urun>();
        using var conn = new SqliteConnection(ConnString);
        conn.Open();
        var cmd = conn.CreateCommand();
        // There is no ORDER BY, so row order is whatever SQLite returns.
        cmd.CommandText = "SELECT id, barkod, urun_adi, raf_no, skt_tarihi, eklenme_tarihi FROM urunler";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            liste.Add(new Urun
            {
                Id = r.GetInt32(0),
                Barkod = r.IsDBNull(1) ? "" : r.GetString(1),
                UrunAdi = r.GetString(2),
                RafNo = r.IsDBNull(3) ? "" : r.GetString(3),
                SktTarihi = r.GetString(4),
                EklenmeTarihi = r.IsDBNull(5) ? "" : r.GetString(5)
            });
        }
        return liste;
    }
}
