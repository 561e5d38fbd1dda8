/*
 * Checks a version endpoint on the product-date server and, if the caller chooses to update,
 * downloads the installer, optionally verifies its SHA-256 and starts it. SunucudakiSurumuAlAsync
 * returns a SurumBilgisi or null. YeniSurumVarMi compares that object's Version with GuncelSurum,
 * and IndirVeKurulumuBaslatAsync uses the same object's Url, Sha256 and Version. The check side
 * turns every error into null or false, while the install side reports failure by throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace SktTakip;

/// <summary>
/// Uygulama güncelleme denetimi: sunucudaki sürüm bilgisini API'den isteyip
/// yerel <see cref="GuncelSurum"/> sabitiyle karşılaştırır. Sanal veri (fallback/sabit) üretilmez —
/// erişilemedi/hata varsa null; çağıran taraf hata göstermeyip sessizce atlamalı.
/// </summary>
public static class AppUpdater
{
    /// <summary>Bu uygulamanın yerel sürümü.</summary>
    public const string GuncelSurum = "1.0.12";

    /// <summary>GET api.urun-tarih.example/api/version — erişilemezse veya hata varsa null döner (sessiz atla, sanal veri yok).</summary>
    public static async Task<SurumBilgisi?> SunucudakiSurumuAlAsync()
    {
        try
        {
            // Each call creates its own client with an 8-second timeout; a timeout raises an
            // exception, and the catch below turns it into null.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var yanit = await http.GetAsync(BarkodKatalog.UrunTarihSunucusu + "/api/version");
            if (!yanit.IsSuccessStatusCode) return null;
            using var document = JsonDocument.Parse(await yanit.Content.ReadAsStringAsync());
            var kok = document.RootElement;
            // A missing field becomes an empty string; a field holding a non-string JSON value
            // makes GetString throw, so the whole result becomes null rather than a partial
            // object.
            return new SurumBilgisi
            {
                Version = kok.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "",
                Url = kok.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "",
                Sha256 = kok.TryGetProperty("sha256", out var s) ? s.GetString() ?? "" : "",
                Notes = kok.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : ""
            };
        }
        catch { return null; }
    }

    /// <summary>Sunucudaki sürüm numarası yereldeki <see cref="GuncelSurum"/>'dan büyükse true. Sürüm metni ayrıştırılamazsa false.
    /// "1.0.9" ve "1.0.0.9" karşılaştırılabilsin diye eksik bölüm "0" ile dolduruluyor, örn. "1.0.9" → "1.0.9.0".</summary>
    public static bool YeniSurumVarMi(string sunucuSurumMetni)
    {
        if (string.IsNullOrWhiteSpace(sunucuSurumMetni)) return false;
        if (!TryParseVersion(sunucuSurumMetni, out var sunucu)) return false;
        if (!TryParseVersion(GuncelSurum, out var yerel)) return false;
        return sunucu > yerel;
    }

    private static bool TryParseVersion(string metin, out Version surum)
    {
        surum = null!;
        // Every part must parse as an integer, so "1..2" fails on its empty part. Take(4) drops
        // any part after the fourth, so "1.0.12.0.7" compares as 1.0.12.0. A negative part passes
        // int.TryParse but Version.TryParse rejects it.
        var parcalar = (metin ?? "").Trim().Split('.').ToList();
        if (parcalar.Count == 0 || parcalar.Any(p => !int.TryParse(p, out _))) return false;
        while (parcalar.Count < 4) parcalar.Add("0");
        return Version.TryParse(string.Join(".", parcalar.Take(4)), out surum!);
    }

    /// <summary>İndirir (%TEMP%\KorEYE_SktTakip_Guncelleme\ altına), sha256 bildirilmişse doğrular ve kurulumu başlatır.
    /// Doğrulama başarısızsa geçici dosyayı siler ve hata fırlatır.</summary>
    public static async Task IndirVeKurulumuBaslatAsync(SurumBilgisi surum, Action<string>? ilerlemeBildir)
    {
        if (string.IsNullOrWhiteSpace(surum.Url))
            throw new InvalidOperationException("Sunucu, indirme adresi bildirmedi.");

        var tempKlasoru = Path.Combine(Path.GetTempPath(), "EvmeDor_SktTakip_Guncelleme");
        Directory.CreateDirectory(tempKlasoru);
        // The version text is part of the file name, so downloading the same version again
        // overwrites the earlier file.
        var setupYolu = Path.Combine(tempKlasoru, $"EvmeDor_SktTakip_Setup_{surum.Version}.exe");

        ilerlemeBildir?.Invoke("Yeni sürüm indiriliyor…");
        // ResponseHeadersRead streams the body to disk without buffering it. The block closes the
        // file before hashing and launching because File.Create opens it without sharing.
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
        using (var yanit = await http.GetAsync(surum.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            yanit.EnsureSuccessStatusCode();
            using var kaynak = await yanit.Content.ReadAsStreamAsync();
            using var hedef = File.Create(setupYolu);
            await kaynak.CopyToAsync(hedef);
        }

        // An empty Sha256 skips verification and goes straight to launching.
        if (!string.IsNullOrEmpty(surum.Sha256))
        {
            ilerlemeBildir?.Invoke("Dosya bütünlüğü doğrulanıyor…");
            var hash = HesaplaSha256(setupYolu);
            // HesaplaSha256 returns lowercase hex and the comparison ignores case, so an uppercase
            // hash from the server still matches.
            if (!string.Equals(hash, surum.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TemizlemeyeCalis(setupYolu);
                throw new InvalidOperationException("İndirilen dosyanın bütünlüğü doğrulanamadı. Güncelleme güvenlik nedeniyle iptal edildi.");
            }
        }

        ilerlemeBildir?.Invoke("Kurulum başlatılıyor, program birazdan yeniden açılacak…");
        var psi = new ProcessStartInfo
        {
            FileName = setupYolu,
            Arguments = "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /NORESTART /SUPPRESSMSGBOXES",
            UseShellExecute = true
        };
        if (Process.Start(psi) == null)
            throw new InvalidOperationException("Kurulum programı başlatılamadı.");

        // The method returns only half a second after the installer process has been started.
        await Task.Delay(500);
    }

    private static string HesaplaSha256(string dosyaYolu)
    {
        using var sha = SHA256.Create();
        using var akis = File.OpenRead(dosyaYolu);
        return Convert.ToHexString(sha.ComputeHash(akis)).ToLowerInvariant();
    }

    private static void TemizlemeyeCalis(string dosyaYolu)
    {
        // Delete errors are ignored so that the caller sees the integrity exception thrown next.
        try { if (File.Exists(dosyaYolu)) File.Delete(dosyaYolu); } catch { }
    }

    public class SurumBilgisi
    {
        public string Version = "";
        public string Url = "";
        public string Sha256 = "";
        public string Notes = "";
    }
}
