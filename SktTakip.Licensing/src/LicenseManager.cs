/*
 * Runs the program-side license lifecycle. ActivateKey reads and verifies a key through ReadKey,
 * then starts a new license or applies an extension bound by fingerprint to the active base key.
 * State lives in two places. The license file holds the base key, expiry, company, last-seen time
 * and applied extension fingerprints, protected by a truncated HMAC and per-user DPAPI. A separate
 * append-only history file records the first use of each key with an HMAC on every line.
 * CheckLicense verifies the stored key again, rejects a clock moved back by more than a day, and
 * rewrites the last-seen time on each successful check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SktTakip.Licensing;

/// <summary>
/// Program tarafı anahtar kullanımı. Bu sınıf hiçbir özel anahtar taşımaz,
/// üretemez; yalnızca dağıtıcının gömülü açık anahtarıyla imza doğrular.
/// </summary>
public static class LicenseManager
{
    /// <summary>
    /// The HMAC key for both files, also mixed into the DPAPI entropy. Changing it makes every
    /// existing license file and history line fail verification.
    /// </summary>
    private const string LOCAL_SECRET = "YEREL_BUTUNLUK_ANAHTARI_BURAYA";
    /// <summary>
    /// Used under both the per-user roaming folder (license file) and the all-users data folder
    /// (history).
    /// </summary>
    private const string FolderName = @"EvmeDor\SktTakip";
    private const string LicenseFileName = "lisans.dat";
    private const string HistoryFileName = "kayitlar.dat";
    /// <summary>
    /// Zero days means unlimited. ReadKey rejects keys above this value, even though the codec can
    /// carry up to 65535.
    /// </summary>
    private const int MaxDays = 36500; // 100 yıl üst sınırı

    public sealed class LicenseInfo
    {
        public bool Valid;
        public bool Unlimited;
        public DateTime? ExpiryDateUtc;
        public bool Expired;
        public bool Tampered;
        public bool NotConfigured;
        public string Message = "";
        public string CompanyName = "";

        /// <summary>
        /// Compares local calendar dates. An expiry later today gives 0, and an expiry that has
        /// passed gives a negative count.
        /// </summary>
        public int? RemainingDays
        {
            get
            {
                if (Unlimited || ExpiryDateUtc == null)
                    return null;
                return (ExpiryDateUtc.Value.ToLocalTime().Date - DateTime.Today).Days;
            }
        }
    }

    public sealed class KeyContent
    {
        public bool Valid;
        public int Days;
        public bool IsExtension;
        public string Company = "";
        public string Ref = "";
    }

    /// <summary>
    /// Anahtarı hiçbir diske yazmadan binary çözümler ve İMZAYI DOĞRULAR.
    /// Tamamen programın gömülü açık anahtarı kullanılır; özel anahtara erişim yoktur.
    /// </summary>
    public static KeyContent ReadKey(string rawKey)
    {
        var sonuc = new KeyContent { Valid = false };
        var cozum = KeyCodec.Parse(rawKey);
        if (!cozum.Ok)
            return sonuc;
        // The signature check runs before the day range check, so an unsigned block never reaches
        // the date logic.
        if (!LicenseCrypto.Dogrula(cozum.Payload, cozum.Signature))
            return sonuc;
        if (cozum.Days < 0 || cozum.Days > MaxDays)
            return sonuc;

        sonuc.Valid = true;
        sonuc.Days = cozum.Days;
        sonuc.Company = cozum.Company;
        sonuc.Ref = cozum.Ref;
        sonuc.IsExtension = cozum.Type == KeyCodec.TypeExtension;
        return sonuc;
    }

    /// <summary>Yeni lisans veya uzatma. Uzatma, yalnızca bu bilgisayarda etkin olan
    /// ana anahtarın parmak iziyle eşleşiyorsa ve daha önce kullanılmamışsa uygulanır.
    /// Birden fazla uzatma sırayla eklenebilir.
    /// </summary>
    public static bool ActivateKey(string rawKey, out string message, out LicenseInfo? info)
    {
        info = null;
        // Without a configured public key, every key would fail verification. This check gives a
        // specific message instead.
        if (!LicenseCrypto.AcikAnahtarAyarlandiMi)
        {
            message = "Program lisans doğrulaması için yapılandırılmamış. Lütfen yazılımı aldığınız firmaya başvurun.";
            return false;
        }

        var icerik = ReadKey(rawKey);
        if (!icerik.Valid)
        {
            message = "Geçersiz lisans anahtarı. Anahtarı eksiksiz kopyaladığınızdan emin olun.";
            return false;
        }

        // The key's own type byte decides the path. A new key replaces whatever license is stored,
        // and an extension changes the stored one.
        if (!icerik.IsExtension)
        {
            return YeniLisansUygula(rawKey, icerik, out message, out info);
        }
        return UzatmaUygula(rawKey, icerik, out message, out info);
    }

    private static bool YeniLisansUygula(string rawKey, KeyContent icerik, out string message, out LicenseInfo? info)
    {
        info = null;
        // The first-use time comes from the history file. Entering the same key again counts from
        // its original first use: a 30-day key entered again 20 days later keeps only 10 days.
        var ilkKullanim = IlkKullanimTarihi(rawKey, "N");
        // Zero days gives a null expiry, which is saved as unlimited.
        DateTime? expiry = icerik.Days == 0 ? null : ilkKullanim.AddDays(icerik.Days);

        if (expiry != null && DateTime.UtcNow > expiry.Value)
        {
            message = $"Bu anahtarın süresi zaten dolmuş ({expiry.Value.ToLocalTime():dd.MM.yyyy}). " +
                      "Satıcınızdan uzatma anahtarı isteyin.";
            return false;
        }

        // The extension list starts empty for the new base key. Earlier fingerprints are still
        // blocked by the history file.
        SaveLicenseFile(rawKey, expiry, icerik.Company, DateTime.UtcNow, new List<string>());
        // CheckLicense reads the file back, so the returned info reflects what was actually
        // stored.
        info = CheckLicense();
        message = icerik.Days == 0
            ? $"Sınırsız lisans etkinleştirildi. Hoş geldiniz, {icerik.Company}."
            : $"Lisans etkinleştirildi. Bitiş: {expiry!.Value.ToLocalTime():dd.MM.yyyy}";
        return true;
    }

    private static bool UzatmaUygula(string rawKey, KeyContent icerik, out string message, out LicenseInfo? info)
    {
        info = null;
        var lisans = ReadLicenseFile();
        if (!lisans.Ok)
        {
            message = "Uzatma anahtarı kullanabilmek için önce ANA lisans anahtarınızın bu bilgisayarda etkin olması gerekir.";
            return false;
        }

        // Uzatma anahtarının, bu bilgisayarda etkin olan ANA anahtarın parmak iziyle eşleşmesi gerekir.
        var anaParmakIzi = KeyCodec.ParmakIzi(lisans.BaseKey);
        if (!string.Equals(icerik.Ref, anaParmakIzi, StringComparison.OrdinalIgnoreCase))
        {
            message = "Bu uzatma anahtarı bu bilgisayardaki lisansa ait değil. Satıcınızdan doğru uzatma anahtarını isteyin.";
            return false;
        }

        var uzatmaParmakIzi = KeyCodec.ParmakIzi(rawKey);
        // Two checks: the list in the license file, and signed "E" lines in the history file. The
        // history survives a new base-key activation, which clears the list.
        if (lisans.AppliedExtensions.Contains(uzatmaParmakIzi) ||
            GecmisteVarMi(rawKey, "E"))
        {
            message = "Bu uzatma anahtarı daha önce kullanılmış. Her uzatma anahtarı yalnızca bir kez kullanılabilir.";
            return false;
        }

        // "UNLIMITED" is the exact marker SaveLicenseFile writes for a null expiry.
        if (lisans.ExpiryRaw == "UNLIMITED")
        {
            message = "Lisansınız zaten sınırsız. Uzatmaya gerek yok.";
            return false;
        }

        var yeniListe = new List<string>(lisans.AppliedExtensions) { uzatmaParmakIzi };

        if (icerik.Days == 0)
        {
            // The use is logged in the history before the license file is saved, and both writes
            // ignore their own failures.
            GecmiseYaz(rawKey, "E");
            SaveLicenseFile(lisans.BaseKey, null, lisans.Company, DateTime.UtcNow, yeniListe);
            info = CheckLicense();
            message = "Lisansınız SINIRSIZ olarak güncellendi.";
            return true;
        }

        // Uzatma, mevcut bitiş tarihi henüz gelmemişse ondan, aksi halde bugünden sayılır.
        var temel = DateTime.UtcNow;
        // Extending from the later of now and the current expiry: 10 days left plus a 30-day key
        // gives 40 days from now, while a license expired 5 days ago gets 30 days from now.
        if (DateTime.TryParse(lisans.ExpiryRaw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var mevcut))
        {
            mevcut = mevcut.ToUniversalTime();
            if (mevcut > DateTime.UtcNow)
                temel = mevcut;
        }

        var yeniBitis = temel.AddDays(icerik.Days);
        GecmiseYaz(rawKey, "E");
        SaveLicenseFile(lisans.BaseKey, yeniBitis, lisans.Company, DateTime.UtcNow, yeniListe);
        info = CheckLicense();
        var kalanGun = (yeniBitis.ToLocalTime().Date - DateTime.Today).Days;
        message = $"Lisansınıza {icerik.Days} gün eklendi.\n" +
                  $"Yeni bitiş tarihi: {yeniBitis.ToLocalTime():dd.MM.yyyy}  (toplam {kalanGun} gün)";
        return true;
    }

    public static LicenseInfo CheckLicense()
    {
        // Checks run in order: configuration, file integrity, key signature, clock rollback, then
        // expiry. The first failing check decides the result.
        if (!LicenseCrypto.AcikAnahtarAyarlandiMi)
            return new LicenseInfo { Valid = false, NotConfigured = true, Message = "Program lisans doğrulaması için yapılandırılmamış." };

        var veri = ReadLicenseFile();
        if (!veri.Ok)
        {
            // A missing file and a file that fails to decode or verify get different results.
            // "LISANS_YOK" is returned as the message for the missing case.
            if (!File.Exists(LicenseFilePath()))
                return new LicenseInfo { Valid = false, Message = "LISANS_YOK" };
            return new LicenseInfo { Valid = false, Tampered = true, Message = "Lisans dosyası okunamadı veya değiştirilmiş." };
        }

        // Etkin ana anahtarın imzası tekrar denetlenir.
        var icerik = ReadKey(veri.BaseKey);
        if (!icerik.Valid)
            return new LicenseInfo { Valid = false, Tampered = true, Message = "Lisans anahtarı geçersiz." };

        // The company stored in the file wins. The company inside the key is used only when the
        // stored one is blank.
        var firma = string.IsNullOrWhiteSpace(veri.Company) ? icerik.Company : veri.Company;

        if (DateTime.TryParse(veri.LastSeenRaw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var sonGoruldu))
        {
            // Rejects only when the clock is more than a day behind the last-seen time: being 30
            // hours behind fails, while 20 hours behind passes.
            if (DateTime.UtcNow < sonGoruldu.ToUniversalTime().AddDays(-1))
                return new LicenseInfo
                {
                    Valid = false,
                    Tampered = true,
                    CompanyName = firma,
                    Message = "Sistem saati geriye alınmış görünüyor. Lütfen bilgisayarınızın tarih/saat ayarını düzeltip programı yeniden açın."
                };
        }

        if (veri.ExpiryRaw == "UNLIMITED")
        {
            // A successful check moves the last-seen time forward, which is what the rollback
            // check above compares against.
            SaveLicenseFile(veri.BaseKey, null, firma, DateTime.UtcNow, veri.AppliedExtensions);
            return new LicenseInfo { Valid = true, Unlimited = true, CompanyName = firma, Message = "Sınırsız lisans aktif." };
        }

        if (!DateTime.TryParse(veri.ExpiryRaw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var tarih))
            return new LicenseInfo { Valid = false, Tampered = true, CompanyName = firma, Message = "Lisans tarihi okunamadı." };

        tarih = tarih.ToUniversalTime();
        // On expiry the file is not rewritten, so the last-seen time stays at the last successful
        // check.
        if (DateTime.UtcNow > tarih)
            return new LicenseInfo
            {
                Valid = false, Expired = true, ExpiryDateUtc = tarih, CompanyName = firma,
                Message = $"Lisans süreniz {tarih.ToLocalTime():dd.MM.yyyy} tarihinde doldu."
            };

        SaveLicenseFile(veri.BaseKey, tarih, firma, DateTime.UtcNow, veri.AppliedExtensions);
        return new LicenseInfo
        {
            Valid = true, Unlimited = false, ExpiryDateUtc = tarih, CompanyName = firma,
            Message = $"Lisans aktif. Bitiş: {tarih.ToLocalTime():dd.MM.yyyy}"
        };
    }

    // =========================================================
    // DEPO DOSYALARI
    // =========================================================

    private static string KlasorYolu(Environment.SpecialFolder kok)
    {
        var klasor = Path.Combine(Environment.GetFolderPath(kok), FolderName);
        // The folder is created on every path lookup, so later reads and writes never meet a
        // missing directory.
        Directory.CreateDirectory(klasor);
        return klasor;
    }

    private static string LicenseFilePath() => Path.Combine(KlasorYolu(Environment.SpecialFolder.ApplicationData), LicenseFileName);

    private static string HistoryFilePath()
    {
        try
        {
            // Ayrı bir Windows kullanıcısına geçilse bile geçmiş korunsun diye dosya
            // paylaşılan (tüm kullanıcılar) bir klasörde tutulur.
            return Path.Combine(KlasorYolu(Environment.SpecialFolder.CommonApplicationData), HistoryFileName);
        }
        catch
        {
            // If the shared folder cannot be created, history goes to the per-user local folder.
            // Its records are then visible only to this user.
            return Path.Combine(KlasorYolu(Environment.SpecialFolder.LocalApplicationData), HistoryFileName);
        }
    }

    private static void SaveLicenseFile(string baseKey, DateTime? expiryUtc, string company,
        DateTime lastSeenUtc, List<string> extensions)
    {
        try
        {
            // The round-trip "O" format keeps the UTC kind when read back with RoundtripKind.
            string expiryText = expiryUtc == null ? "UNLIMITED" : expiryUtc.Value.ToString("O");
            // Blank and duplicate fingerprints are dropped. Fingerprints are hex, so they cannot
            // contain the comma separator.
            var extensionsText = string.Join(",", (extensions ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());
            var icerik =
                $"{KeyCodec.Normalize(baseKey)}||{expiryText}||{Temizle(company)}||{lastSeenUtc:O}||{extensionsText}";
            var imza = Hmac(icerik);
            var tumVeri = icerik + "||" + imza;
            // If DPAPI protection fails, Koru returns the plain bytes, and the HMAC is then the
            // only integrity check.
            File.WriteAllBytes(LicenseFilePath(), Koru(Encoding.UTF8.GetBytes(tumVeri)));
        }
        catch
        {
            // Sessizce devam et
        }
    }

    private sealed class LicenseFileData
    {
        public bool Ok;
        public string BaseKey = "";
        public string ExpiryRaw = "";
        public string Company = "";
        public string LastSeenRaw = "";
        public List<string> AppliedExtensions = new();
    }

    /// <summary>
    /// Decodes the file, requires exactly six "||" parts, and checks the HMAC over the first five.
    /// Any failure gives Ok=false.
    /// </summary>
    private static LicenseFileData ReadLicenseFile()
    {
        var sonuc = new LicenseFileData { Ok = false };
        try
        {
            var yol = LicenseFilePath();
            if (!File.Exists(yol))
                return sonuc;

            var ham = File.ReadAllBytes(yol);
            // If unprotecting fails, the bytes pass through unchanged, so plain files written by
            // the Koru fallback still parse.
            var acilmis = KorumayiKaldir(ham);
            var parcalar = Encoding.UTF8.GetString(acilmis).Split(new[] { "||" }, StringSplitOptions.None);
            if (parcalar.Length != 6)
                return sonuc;

            var icerik = string.Join("||", parcalar.Take(5));
            if (!SabitSureliEsit(parcalar[5], Hmac(icerik)))
                return sonuc;

            sonuc.BaseKey = parcalar[0];
            sonuc.ExpiryRaw = parcalar[1];
            sonuc.Company = parcalar[2];
            sonuc.LastSeenRaw = parcalar[3];
            // An empty extensions field gives an empty list instead of a list holding one blank
            // entry.
            sonuc.AppliedExtensions = string.IsNullOrWhiteSpace(parcalar[4])
                ? new List<string>()
                : parcalar[4].Split(',', StringSplitOptions.None).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            sonuc.Ok = true;
            return sonuc;
        }
        catch
        {
            return sonuc;
        }
    }

    private static byte[] Koru(byte[] veri)
    {
        // The data is bound to the current Windows user. Another user reading the file falls back
        // to the raw bytes, and the HMAC check then fails.
        try { return ProtectedData.Protect(veri, Entropi(), DataProtectionScope.CurrentUser); }
        catch { return veri; }
    }

    private static byte[] KorumayiKaldir(byte[] veri)
    {
        try { return ProtectedData.Unprotect(veri, Entropi(), DataProtectionScope.CurrentUser); }
        catch { return veri; }
    }

    /// <summary>
    /// The entropy must be the same for Protect and Unprotect. Changing it leaves existing files
    /// unreadable through DPAPI.
    /// </summary>
    private static byte[] Entropi() => Encoding.UTF8.GetBytes(LOCAL_SECRET + "|entropy");

    // =========================================================
    // KULLANILMIŞ ANAHTAR KAYDI (GEÇMİŞ)
    // =========================================================

    private static DateTime IlkKullanimTarihi(string rawKey, string tur)
    {
        // Returns the time from the first matching line with a valid HMAC. Lines are only
        // appended, so that is the earliest recorded use.
        var parmakIzi = KeyCodec.ParmakIzi(rawKey);
        try
        {
            var dosya = HistoryFilePath();
            if (File.Exists(dosya))
            {
                foreach (var satir in File.ReadAllLines(dosya))
                {
                    var p = satir.Split('|');
                    if (p.Length == 4 && p[0] == parmakIzi && p[1] == tur)
                    {
                        var icerik = $"{p[0]}|{p[1]}|{p[2]}";
                        if (SabitSureliEsit(p[3], Hmac(icerik)) &&
                            DateTime.TryParse(p[2], null, System.Globalization.DateTimeStyles.RoundtripKind, out var t))
                            return t.ToUniversalTime();
                    }
                }
            }
            // No valid record was found, so the use is recorded now. A failed write still returns
            // the current time, and the next call records again.
            GecmiseYaz(rawKey, tur);
            return DateTime.UtcNow;
        }
        catch
        {
            // Any read error also counts the key as first used now.
            return DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Only lines with the given type and a valid HMAC count. Edited or unsigned lines are ignored.
    /// </summary>
    private static bool GecmisteVarMi(string rawKey, string tur)
    {
        var parmakIzi = KeyCodec.ParmakIzi(rawKey);
        try
        {
            var dosya = HistoryFilePath();
            if (!File.Exists(dosya))
                return false;
            foreach (var satir in File.ReadAllLines(dosya))
            {
                var p = satir.Split('|');
                if (p.Length == 4 && p[0] == parmakIzi && p[1] == tur)
                {
                    var icerik = $"{p[0]}|{p[1]}|{p[2]}";
                    if (SabitSureliEsit(p[3], Hmac(icerik)))
                        return true;
                }
            }
        }
        catch { }
        return false;
    }

    private static void GecmiseYaz(string rawKey, string tur)
    {
        try
        {
            var parmakIzi = KeyCodec.ParmakIzi(rawKey);
            var zaman = DateTime.UtcNow.ToString("O");
            var icerik = $"{parmakIzi}|{tur}|{zaman}";
            // Each line is fingerprint|type|time|HMAC. AppendAllText creates the file on first
            // use.
            File.AppendAllText(HistoryFilePath(), $"{icerik}|{Hmac(icerik)}{Environment.NewLine}");
        }
        catch { }
    }

    private static string Hmac(string veri)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(LOCAL_SECRET));
        var bytes = h.ComputeHash(Encoding.UTF8.GetBytes(veri));
        // Keeps the first 16 uppercase hex characters, which are 8 bytes of the HMAC-SHA256 value.
        return Convert.ToHexString(bytes)[..16];
    }

    /// <summary>
    /// Compares without regard to case. After the length check, the loop always runs over every
    /// character instead of stopping at the first difference.
    /// </summary>
    private static bool SabitSureliEsit(string a, string b)
    {
        if (a == null || b == null || a.Length != b.Length)
            return false;
        int fark = 0;
        for (int i = 0; i < a.Length; i++)
            fark |= char.ToUpperInvariant(a[i]) ^ char.ToUpperInvariant(b[i]);
        return fark == 0;
    }

    private static string Temizle(string? s)
    {
        if (s == null) return "";
        // Example: "A|B,\nC" becomes "A B  C", and the loop below turns the double space into one,
        // giving "A B C".
        var v = s.Replace("|", " ").Replace(",", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        while (v.Contains("  ")) v = v.Replace("  ", " ");
        // The name is cut to 40 characters and trimmed again, so a cut that lands after a space
        // leaves no trailing space.
        return v.Length > 40 ? v[..40].Trim() : v;
    }
}
