/*
 * Checks the pure helper rules: date parsing, days remaining until a date, and comparing version
 * strings. None of these tests touch the database or the network.
 */
namespace SktTakip.Tests;

public class KuralTests
{
    [Fact]
    public void ParseDate_UcBicimiTamOlarakKabulEder()
    {
        var beklenen = new DateTime(2026, 8, 15);
        // Dots, slashes and dashes are all accepted, and outer spaces are trimmed. Day and month
        // must have two digits, the year must have four, and the date must exist, so 31.02 gives
        // null.
        Assert.Equal(beklenen, Helpers.ParseDate("15.08.2026"));
        Assert.Equal(beklenen, Helpers.ParseDate("15/08/2026"));
        Assert.Equal(beklenen, Helpers.ParseDate(" 15-08-2026 "));
        Assert.Null(Helpers.ParseDate("5.8.2026"));
        Assert.Null(Helpers.ParseDate("15.08.26"));
        Assert.Null(Helpers.ParseDate("31.02.2026"));
        Assert.Null(Helpers.ParseDate(""));
    }

    [Fact]
    public void GunKaldi_DunIcinEksiBir_BugunIcinSifir()
    {
        // Yesterday gives -1 and today gives 0, so past dates count as negative. Text that is not
        // a date gives null instead of throwing.
        Assert.Equal(-1, Helpers.GunKaldi(DateTime.Today.AddDays(-1).ToString("dd.MM.yyyy")));
        Assert.Equal(0, Helpers.GunKaldi(DateTime.Today.ToString("dd/MM/yyyy")));
        Assert.Null(Helpers.GunKaldi("yarın"));
    }

    [Fact]
    public void YeniSurumVarMi_SurumleriBolumBolumKarsilastirir()
    {
        Assert.True(AppUpdater.YeniSurumVarMi("1.0.13"));
        Assert.True(AppUpdater.YeniSurumVarMi("1.0.12.1"));
        Assert.False(AppUpdater.YeniSurumVarMi(AppUpdater.GuncelSurum));
        Assert.False(AppUpdater.YeniSurumVarMi("1.0.12.0"));
        Assert.False(AppUpdater.YeniSurumVarMi("1.0.9"));
        Assert.False(AppUpdater.YeniSurumVarMi("1.0.x"));
        Assert.False(AppUpdater.YeniSurumVarMi(""));
    }
}
