namespace SktTakip.Tests;

// Ana pencere lisans denetiminin arkasında, doğrudan bir Durum ile oluşturulur (X ekranı gerekir).
public class AnaPencereTests
{
    private static MainForm Pencere() => new(new OnlineLicense.Durum { Valid = true, Unlimited = true, CompanyName = "Test Market" });

    [Fact]
    public void Acilis_VeriKlasorunuHazirlar_GunlukYedekAlir()
    {
        using var f = Pencere();
        var yedek = Path.Combine(Path.GetDirectoryName(Database.DbDosyaYolu)!, "Yedekler", $"skt_takip_{DateTime.Now:yyyy-MM-dd}.db");
        Assert.True(File.Exists(yedek));
    }
}
