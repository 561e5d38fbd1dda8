/*
 * Runs the licensing, barcode-pool and update code against the configured server. One test swaps
 * the static API address by reflection and restores it afterwards. Another deletes a local
 * catalogue row so that the next lookup has to reach the pool. The update test fetches the
 * published version and then checks that a download whose hash does not match is rejected and
 * removed.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace SktTakip.Tests;

// Programın kodu, sunucu stand-in'ine karşı (stubs/standin-ile.sh iki ayarı ona yöneltir).
public class SunucuTests
{
    [Fact]
    public async Task Lisans_StandInReddeder_HataMetniMesajOlur()
    {
        // The server answers but refuses the key. The result is invalid, and the server still
        // counts as reached, and the server's error text becomes the message.
        var durum = await OnlineLicense.DogrulaAsync("AAAA-BBBB-CCCC");
        Assert.False(durum.Valid);
        Assert.False(durum.SunucuUlasilamadi);
        Assert.Contains("geçerli değil", durum.Message);
    }

    [Fact]
    public async Task Lisans_KapaliPort_SunucuyaUlasilamadi()
    {
        // ApiBaseUrl is a public static field, so it is replaced through reflection. The finally
        // block restores it, so later tests still use the configured server.
        var alan = typeof(OnlineLicense).GetField(nameof(OnlineLicense.ApiBaseUrl), BindingFlags.Public | BindingFlags.Static)!;
        var eski = alan.GetValue(null);
        // Connecting to this local address fails, so the result is marked as server unreachable.
        // No license has been stored, so there is no offline day count and the message says no
        // earlier license exists.
        alan.SetValue(null, "http://127.0.0.1:9");
        try
        {
            var durum = await OnlineLicense.DogrulaAsync("AAAA-BBBB-CCCC");
            Assert.False(durum.Valid);
            Assert.True(durum.SunucuUlasilamadi);
            Assert.Null(durum.OfflineGunSayisi);
            Assert.Contains("daha önce kaydedilmiş bir lisans yok", durum.Message);
        }
        finally { alan.SetValue(null, eski); }
    }

    [Fact]
    public async Task Barkod_KatkiHavuzaGider_YerelTablodaYokkenHavuzdanBulunurVeSaklanir()
    {
        const string barkod = "8690000555001";
        // An active key is saved before the contribution call.
        OnlineLicense.AktifAnahtariKaydet("test-anahtari");
        BarkodKatalog.KatkidaBulun(barkod, "Havuz Ayranı");

        // Deleting the local row directly through SQLite means a later hit can only come from the
        // pool.
        using (var baglanti = new SqliteConnection($"Data Source={Database.DbDosyaYolu}"))
        {
            baglanti.Open();
            var komut = baglanti.CreateCommand();
            komut.CommandText = "DELETE FROM barkod_katalog WHERE barkod = $b";
            komut.Parameters.AddWithValue("$b", barkod);
            komut.ExecuteNonQuery();
        }

        // Katkı arka planda gider: havuza ulaşana kadar kısa aralıklarla sorulur.
        BarkodKatalog.Sonuc sonuc = new();
        // Polls up to 50 times with a 100 ms pause, which allows about five seconds for the
        // background contribution to arrive.
        for (int i = 0; i < 50 && !sonuc.Bulundu; i++)
        {
            await Task.Delay(100);
            sonuc = await BarkodKatalog.AraAsync(barkod);
        }
        Assert.True(sonuc.Bulundu);
        Assert.False(sonuc.YereldenGeldi);
        Assert.Equal("Havuz Ayranı", sonuc.UrunAdi);
        // A pool hit is also written to the local catalogue, so YerelBul finds it afterwards.
        Assert.Equal("Havuz Ayranı", BarkodKatalog.YerelBul(barkod));
    }

    [Fact]
    public async Task Guncelleme_YayimlananSurumOkunur_HashTutmayanIndirmeSilinir()
    {
        // The published version must be newer than the current one, its URL must lie under
        // UrunTarihSunucusu, and its hash must be 64 lowercase hex characters.
        var surum = await AppUpdater.SunucudakiSurumuAlAsync();
        Assert.NotNull(surum);
        Assert.True(AppUpdater.YeniSurumVarMi(surum!.Version));
        Assert.StartsWith(BarkodKatalog.UrunTarihSunucusu, surum.Url);
        Assert.Matches("^[0-9a-f]{64}$", surum.Sha256);

        // The real URL is paired with a fabricated hash. The download fails the integrity check
        // and throws, and the setup file named after the fake version is not left in the update
        // folder.
        var sahte = new AppUpdater.SurumBilgisi { Version = "0.0.1-test", Url = surum.Url, Sha256 = new string('0', 64) };
        var hata = await Assert.ThrowsAsync<InvalidOperationException>(() => AppUpdater.IndirVeKurulumuBaslatAsync(sahte, null));
        Assert.Contains("bütünlüğü doğrulanamadı", hata.Message);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "EvmeDor_SktTakip_Guncelleme", "EvmeDor_SktTakip_Setup_0.0.1-test.exe")));
    }
}
