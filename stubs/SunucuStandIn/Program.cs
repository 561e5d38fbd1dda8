// STAND-IN: programın çağırdığı iki sunucunun bu makinedeki yerine geçeni (127.0.0.1, --urls ile).
// - Lisans servisi: her anahtarı reddeder (403 ve Türkçe bir hata); hiç fiş vermez, anahtar tutmaz.
// - Ürün-tarih servisi, barkod havuzu: iki POST'un gönderdiği adları bellekte tutar, GET onlardan cevaplar.
// - Ürün-tarih servisi, güncelleme: --surum ve --dosya ile başlatılırsa o sürümü, dosyanın buradaki
//   adresini ve gerçek SHA-256'sını yayımlar; onlarsız /api/version 404 döner (yayımlanmış sürüm yok).
using System.Collections.Concurrent;
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var surum = app.Configuration["surum"];
var dosya = app.Configuration["dosya"];
var sha256 = surum != null && dosya != null ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(dosya))) : null;
var havuz = new ConcurrentDictionary<string, string>();

app.MapPost("/api/licenses/verify", () =>
    Results.Json(new { error = "Bu lisans anahtarı geçerli değil. Lütfen satıcınızdan aldığınız anahtarı girin." }, statusCode: 403));

app.MapGet("/api/barcode/{barkod}", (string barkod) =>
    havuz.TryGetValue(barkod, out var ad) ? Results.Json(new { bulundu = true, urunAdi = ad }) : Results.Json(new { bulundu = false }));

app.MapPost("/api/barcode", (Katki katki) =>
{
    Kaydet(katki.Barkod, katki.UrunAdi);
    return Results.Ok();
});

app.MapPost("/api/barcode/batch", (TopluKatki toplu) =>
{
    foreach (var u in toplu.Urunler ?? new()) Kaydet(u.Barkod, u.UrunAdi);
    return Results.Ok();
});

app.MapGet("/api/version", (HttpRequest istek) => sha256 == null
    ? Results.NotFound()
    : Results.Json(new { version = surum, url = $"{istek.Scheme}://{istek.Host}/indir", sha256, notes = "Stand-in güncellemesi" }));

app.MapGet("/indir", () => dosya != null && sha256 != null ? Results.File(Path.GetFullPath(dosya), "application/octet-stream") : Results.NotFound());

app.Run();

void Kaydet(string? barkod, string? urunAdi)
{
    if (!string.IsNullOrWhiteSpace(barkod) && !string.IsNullOrWhiteSpace(urunAdi))
        havuz[barkod.Trim()] = urunAdi.Trim();
}

record Katki(string? Barkod, string? UrunAdi, string? LisansAnahtari);
record Urun(string? Barkod, string? UrunAdi);
record TopluKatki(string? LisansAnahtari, List<Urun>? Urunler);
