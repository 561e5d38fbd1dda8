// Kısa örnek: üretici anahtar çifti, yeni lisans anahtarı ve müşteri tarafında etkinleştirme denemesi.
// Kullanım: dotnet run --project SktTakip.Licensing/example -- <parola> <gün> <firma adı>
using SktTakip.Licensing;

if (args.Length < 3 || !int.TryParse(args[1], out var gun))
{
    Console.Error.WriteLine("Kullanım: <parola> <gün> <firma adı>");
    return 1;
}

var parola = args[0];
var firma = string.Join(" ", args.Skip(2));

try
{
    var acikAnahtar = LicenseCrypto.AnahtarCiftiOlustur(parola);
    Console.WriteLine("Açık anahtar: " + acikAnahtar);
    Console.WriteLine("Parmak izi:   " + LicenseCrypto.AnahtarParmakIzi(acikAnahtar));

    var anahtar = LicenseGenerator.YeniAnahtar(gun, firma, parola);
    Console.WriteLine("Lisans anahtarı: " + anahtar);

    // Gömülü açık anahtar yer tutucu olarak kaldığı için etkinleştirme "yapılandırılmamış" der.
    LicenseManager.ActivateKey(anahtar, out var mesaj, out _);
    Console.WriteLine("Etkinleştirme: " + mesaj);
}
catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
{
    Console.Error.WriteLine("Hata: " + ex.Message);
    return 1;
}
return 0;
