/*
 * Verifies a license key against a remote server and falls back to a locally stored, signed ticket
 * when the server cannot be reached. DogrulaAsync posts the key and the machine name, then checks
 * the returned ticket's signature with FisiDogrula. On success it stores the key, ticket and
 * public key through OnbellegeYaz. When no usable ticket arrives, it reads that record back with
 * OnbellektenOku, verifies it again and accepts it only within OfflineToleransi of when it was
 * stored. The encrypted cache and the separate remembered-key file share one folder under the
 * roaming application data directory, and the path helpers create that folder on demand.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SktTakip.Licensing;

namespace SktTakip;

/// <summary>
/// Lisans sunucusu ile çevrimiçi doğrulama.
/// Son başarılı doğrulamanın imzalı fişi DPAPI ile şifrelenerek kullanıcı profiline kaydedilir;
/// sunucuya ulaşılamazsa tolerans süresi boyunca bu fişle çalışılır.
/// </summary>
public static class OnlineLicense
{
    /// <summary>Lisans sunucusunun kök adresi (PublicLicenseService base URL'i).</summary>
    public static readonly string ApiBaseUrl = Environment.GetEnvironmentVariable("SKT_LISANS_SUNUCUSU") ?? "https://api.license-service.example";

    /// <summary>İnternet kesildiğinde son başarılı doğrulamadan sonra program bu süre kadar yerel fişle çalışmaya devam eder.</summary>
    public static readonly TimeSpan OfflineToleransi = TimeSpan.FromDays(7);

    /// <summary>
    /// Applied as the HttpClient timeout; running past it throws inside the try in DogrulaAsync and
    /// is treated like any other unreachable-server case.
    /// </summary>
    private static readonly TimeSpan IstekZamanAsimi = TimeSpan.FromSeconds(8);
    private const string FolderName = "EvmeDor\\SktTakip";
    private const string FileName = "online_lisans.dat";

    /// <summary>
    /// Creates the folder on every call so later reads and writes never fail on a missing
    /// directory; CreateDirectory does nothing when the folder already exists.
    /// </summary>
    private static string DosyaYolu()
    {
        string klasor = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            FolderName);
        Directory.CreateDirectory(klasor);
        return Path.Combine(klasor, FileName);
    }

    /// <summary>
    /// Result handed to the startup flow and the forms. Valid alone decides whether the program may
    /// be used; Offline, OfflineGunSayisi and SunucuUlasilamadi record where the answer came from,
    /// and Program picks its key-entry heading from them and from Message.
    /// </summary>
    public class Durum
    {
        public bool Valid;
        public bool Unlimited;
        public bool Offline;            // yerel fişle mi geldi
        public int? OfflineGunSayisi;   // Offline ise, son doğrulamadan beri geçen tam gün
        public DateTime? ExpiryUtc;
        /// <summary>Sunucuya ulaşılamadı — anahtar girme ekranı "bunu da onayla" kapısını açar.</summary>
        public bool SunucuUlasilamadi;

        public int? RemainingDays
        {
            get
            {
                // Null means there is no end date to count down to: either an unlimited license or
                // a ticket with an empty expiry field.
                if (Unlimited || ExpiryUtc == null) return null;
                var son = ExpiryUtc.Value.ToLocalTime();
                // Counts calendar days in local time and ignores hours: an expiry at any time
                // tomorrow gives 1, later today gives 0, and a past expiry goes negative.
                return (son.Date - DateTime.Today).Days;
            }
        }

        public string CompanyName = "";
        public string Message = "";
    }

    // ------------------------------------------------------------------ Doğrulama

    /// <summary>Anahtarı canlı sunucuyla doğrular:
    /// önce sunucu (8 sn zaman aşımı), olmadı yerel önbellek (7 gün tolerans).</summary>
    public static async Task<Durum> DogrulaAsync(string key)
    {
        // Normalised the same way AktifAnahtariKaydet stores keys, so a remembered key and a typed
        // one compare equal.
        key = (key ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(key))
            return new Durum { Valid = false, Message = "Lisans anahtarı boş olamaz." };

        string? sunucuFisi = null;
        string? sunucuAcikAnahtar = null;
        string? sunucuHata = null;

        try
        {
            using var http = new HttpClient { Timeout = IstekZamanAsimi };
            var görünen = new { key, device = Environment.MachineName };
            using var içerik = new StringContent(
                JsonSerializer.Serialize(görünen),
                Encoding.UTF8, "application/json");
            using var yanit = await http.PostAsync(ApiBaseUrl + "/api/licenses/verify", içerik);
            var gövde = await yanit.Content.ReadAsStringAsync();

            // Only a success status can produce a ticket. A success body without ticket or
            // publicKey leaves sunucuFisi null and falls through to the cache path with no error
            // recorded, so it is handled as an unreachable server.
            if (yanit.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(gövde);
                var kök = doc.RootElement;
                sunucuFisi = kök.TryGetProperty("ticket", out var t) ? t.GetString() : null;
                sunucuAcikAnahtar = kök.TryGetProperty("publicKey", out var p) ? p.GetString() : null;
            }
            else
            {
                // Sunucu cevap verdi ama anahtar geçersiz/iptal/süresi doldu diyor.
                try
                {
                    using var doc = JsonDocument.Parse(gövde);
                    sunucuHata = doc.RootElement.TryGetProperty("error", out var e)
                        ? e.GetString() : null;
                }
                catch { /* JSON değilse aşağıda genel mesaj üretilecek */ }

                // An error body that is not JSON, or has no error property, still yields a message
                // with the status code, e.g. "Sunucu hatası (500).", and a set sunucuHata keeps
                // SunucuUlasilamadi false later.
                if (sunucuHata == null)
                    sunucuHata = $"Sunucu hatası ({(int)yanit.StatusCode}).";
            }
        }
        catch
        {
            // Zaman aşımı / DNS / bağlantı hatası — sunucuya ulaşılamadı.
        }

        if (sunucuFisi != null && !string.IsNullOrWhiteSpace(sunucuAcikAnahtar))
        {
            var anlik = FisiDogrula(sunucuFisi, sunucuAcikAnahtar);
            // A bad signature on a fresh response is reported at once; the cache is neither
            // consulted nor overwritten.
            if (anlik == null)
                return new Durum
                {
                    Valid = false,
                    Message = "Sunucudan gelen doğrulama imzası geçersiz. Lütfen tekrar deneyin.\n" +
                              "(Sorun sürerse: sunucudaki özel anahtarın panelde 'Açık Anahtarı Göster' ile gösterdiği değerin değişip değişmediğini kontrol edin.)"
                };

            // Overwrites the single cache file, so it holds at most one key's record at a time.
            OnbellegeYaz(key, sunucuFisi, sunucuAcikAnahtar);
            anlik.Offline = false;
            return anlik;
        }

        // Sunucuya ulaşılamadı → son başarılı doğrulamanın fişine tolerans süresi kadar güven.
        var onbellek = OnbellektenOku(key);
        // Because + binds tighter than ??, a server error message is shown on its own; the
        // two-line fallback text appears only when no response arrived at all, which is also the
        // only case that sets SunucuUlasilamadi here.
        if (onbellek == null)
            return new Durum
            {
                Valid = false,
                SunucuUlasilamadi = sunucuHata == null,
                Message = sunucuHata ?? "Sunucuya ulaşılamadı ve bu bilgisayarda daha önce kaydedilmiş bir lisans yok."
                          + "\nİlk etkinleştirme için internet bağlantısı gereklidir."
            };

        var sonuc = FisiDogrula(onbellek.Ticket, onbellek.PublicKey);
        if (sonuc == null)
            return new Durum { Valid = false, Message = "Yerel lisans kaydı bozulmuş. Lütfen internete bağlanıp tekrar deneyin." };

        var gecenSure = DateTime.UtcNow - onbellek.CachedAtUtc;
        // Whole days since caching, rounded down: 3.6 days gives 3. The Max below keeps a clock
        // set back before the caching time from producing a negative count.
        int gecenGun = (int)Math.Floor(gecenSure.TotalDays);

        sonuc.Offline = true;
        sonuc.OfflineGunSayisi = Math.Max(0, gecenGun);
        sonuc.SunucuUlasilamadi = true;

        // Compares the exact elapsed time, not whole days, so 7.2 days is already past the
        // seven-day tolerance even though gecenGun is 7.
        if (gecenSure > OfflineToleransi)
        {
            sonuc.Valid = false;
            sonuc.Message = $"Çevrimdışı kullanım süresi ({OfflineToleransi.Days} gün) doldu. " +
                            "Devam etmek için lütfen internete bağlanın.";
            return sonuc;
        }

        // The tolerance check runs first, so an expired offline window is reported even for a
        // ticket that was still active.
        if (!sonuc.Valid) return sonuc; // fişin kendisi diyor ki lisans artık geçersiz (iptal/süre dolmuş)

        // With 3.6 days elapsed, gecenGun is 3 and this reports 4 days left, so the shown count
        // can be up to one day above the exact time remaining.
        int kalanGun = OfflineToleransi.Days - gecenGun;
        sonuc.Message = $"Çevrimdışı mod ({gecenGun} gün önce doğrulandı, {kalanGun} gün toleransınız kaldı).";
        return sonuc;
    }

    /// <summary>
    /// Returns null for any malformed or unverifiable ticket, including parse failures caught
    /// below; otherwise returns a Durum built from the signed payload.
    /// </summary>
    private static Durum? FisiDogrula(string ticket, string acikAnahtarBase64)
    {
        try
        {
            // Ticket layout is the signed text, then "||", then a Base64 signature; the text is
            // cut at the first "||".
            int ipret = ticket.IndexOf("||", StringComparison.Ordinal);
            if (ipret < 0) return null;

            string payloadMetin = ticket.Substring(0, ipret);
            byte[] imza = Convert.FromBase64String(ticket.Substring(ipret + 2));

            if (!LicenseCrypto.Dogrula(Encoding.UTF8.GetBytes(payloadMetin), imza, acikAnahtarBase64))
                return null;

            // The payload must have exactly six "|"-separated fields; only fields 1 to 4 (company,
            // status, unlimited flag, expiry) are read here.
            string[] alanlar = payloadMetin.Split('|');
            if (alanlar.Length != 6) return null;

            string durum = alanlar[2];
            bool sinirsiz = alanlar[3] == "1";
            DateTime? sonKullanma = string.IsNullOrEmpty(alanlar[4])
                ? null : DateTime.Parse(alanlar[4]).ToUniversalTime();

            // Only "active" makes the license valid. Program looks for the "revoked" wording below
            // to choose its heading, so that text must stay in step with Program.
            bool gecerli = durum == "active";
            string mesaj = durum switch
            {
                "revoked" => "Bu lisans satıcı tarafından iptal edilmiştir.",
                "expired" => "Lisans süresi dolmuş.",
                _ => sinirsiz ? "Sınırsız lisans aktif." : "Lisans aktif."
            };

            return new Durum
            {
                Valid = gecerli,
                Unlimited = sinirsiz,
                ExpiryUtc = sonKullanma,
                CompanyName = alanlar[1],
                Message = mesaj
            };
        }
        catch
        {
            return null;
        }
    }

    // ------------------------------------------------------------------ Yerel önbellek

    private class Onbellek
    {
        public string Key = "";
        public string Ticket = "";
        public string PublicKey = "";
        /// <summary>
        /// Taken from the stored record rather than the file's timestamp; DogrulaAsync measures the
        /// offline tolerance from this value.
        /// </summary>
        public DateTime CachedAtUtc;
    }

    private static void OnbellegeYaz(string key, string ticket, string acikAnahtar)
    {
        try
        {
            // One line holding the key, ticket, public key and a round-trip UTC timestamp, joined
            // with "||".
            string satir = $"{key}||{ticket}||{acikAnahtar}||{DateTime.UtcNow:O}";
            // CurrentUser scope means only the same Windows user can decrypt the file, and reading
            // must pass the same Entropi bytes.
            byte[] kayit = ProtectedData.Protect(Encoding.UTF8.GetBytes(satir), Entropi(), DataProtectionScope.CurrentUser);
            File.WriteAllBytes(DosyaYolu(), kayit);
        }
        catch { /* önbelleğe yazamamak kritik değil — bir sonraki açılışta sunucudan tekrar denenir */ }
    }

    /// <summary>
    /// Returns null for a missing or undecryptable file, a differently shaped record, or a record
    /// stored for another key; DogrulaAsync then gives its no-cached-license result.
    /// </summary>
    private static Onbellek? OnbellektenOku(string key)
    {
        try
        {
            string yol = DosyaYolu();
            if (!File.Exists(yol)) return null;

            byte[] cozulmus = ProtectedData.Unprotect(File.ReadAllBytes(yol), Entropi(), DataProtectionScope.CurrentUser);
            string satir = Encoding.UTF8.GetString(cozulmus);
            string[] alanlar = satir.Split(new[] { "||" }, StringSplitOptions.None);
            // Anything other than exactly four "||"-separated parts is rejected as unreadable.
            if (alanlar.Length != 4) return null;

            if (!string.Equals(alanlar[0], key, StringComparison.OrdinalIgnoreCase))
                return null;

            return new Onbellek
            {
                Key = alanlar[0],
                Ticket = alanlar[1],
                PublicKey = alanlar[2],
                CachedAtUtc = DateTime.Parse(alanlar[3]).ToUniversalTime()
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Extra DPAPI entropy; changing these bytes makes every existing cache file undecryptable,
    /// which DogrulaAsync then treats as having no cache.
    /// </summary>
    private static byte[] Entropi() => Encoding.UTF8.GetBytes("EvmeDor-SktTakip-yerel-onbellek-v2");

    // ------------------------------------------------------------------ Hatırlanan anahtar (ayrı, DPAPI'siz)

    private static string AktifAnahtarYolu()
    {
        string klasor = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            FolderName);
        Directory.CreateDirectory(klasor);
        return Path.Combine(klasor, "aktif_anahtar.txt");
    }

    public static string? AktifAnahtariOku()
    {
        try
        {
            string yol = AktifAnahtarYolu();
            // Null when the file is missing or cannot be read, which sends the startup flow
            // straight to the key-entry screen.
            return File.Exists(yol) ? File.ReadAllText(yol).Trim() : null;
        }
        catch { return null; }
    }

    public static void AktifAnahtariKaydet(string key)
    {
        // Stored as plain text, normalised like DogrulaAsync's input; write failures are ignored,
        // so the key is simply asked for again at the next start.
        try { File.WriteAllText(AktifAnahtarYolu(), key.Trim().ToUpperInvariant()); }
        catch { }
    }
}
