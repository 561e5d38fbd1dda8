/*
 * Shared palette, fonts and button factories for every form. Koyu is read from a small text file
 * under the user's application data folder by TercihiYukle and is not changed afterwards in the
 * shown code. Each color is a getter that checks Koyu when read, so controls built after loading
 * get the chosen palette. TercihiKaydet only writes the file, so a change applies at the next
 * launch.
 */
namespace SktTakip;

/// <summary>
/// Formların ortak renkleri, yazı tipleri ve düğmeleri. Açık/koyu seçimi kullanıcı klasöründe
/// saklanır; açılışta <see cref="TercihiYukle"/> ile okunur, değişiklik sonraki açılışta geçerli olur.
/// </summary>
public static class Theme
{
    private const string FolderName = "EvmeDor\\SktTakip";
    private const string FileName = "tema.txt";

    /// <summary>
    /// Only TercihiYukle sets this; it stays false, meaning the light theme, until that call.
    /// </summary>
    public static bool Koyu { get; private set; }

    public static Color Bg => Koyu ? Color.FromArgb(0x0F, 0x17, 0x2A) : Color.FromArgb(0xF1, 0xF5, 0xF9);
    public static Color Card => Koyu ? Color.FromArgb(0x1E, 0x29, 0x3B) : Color.White;
    public static Color TextPrimary => Koyu ? Color.FromArgb(0xF1, 0xF5, 0xF9) : Color.FromArgb(0x0F, 0x17, 0x2A);
    public static Color TextSecondary => Koyu ? Color.FromArgb(0xCB, 0xD5, 0xE1) : Color.FromArgb(0x47, 0x55, 0x69);
    public static Color TextMuted => Koyu ? Color.FromArgb(0x94, 0xA3, 0xB8) : Color.FromArgb(0x64, 0x74, 0x8B);
    public static Color Accent => Koyu ? Color.FromArgb(0x38, 0xBD, 0xF8) : Color.FromArgb(0x02, 0x84, 0xC7);
    // Süresi geçmiş ve yaklaşan ürün satırları
    public static Color Gecmis => Koyu ? Color.FromArgb(0x7F, 0x1D, 0x1D) : Color.FromArgb(0xFE, 0xCA, 0xCA);
    public static Color Yaklasan => Koyu ? Color.FromArgb(0x71, 0x3F, 0x12) : Color.FromArgb(0xFE, 0xF0, 0x8A);

    /// <summary>
    /// These fonts are single shared instances used by many controls, so they are never disposed.
    /// </summary>
    public static readonly Font FontBody = new("Segoe UI", 10f);
    public static readonly Font FontBodyBold = new("Segoe UI", 10f, FontStyle.Bold);
    public static readonly Font FontSmall = new("Segoe UI", 8.5f);
    public static readonly Font FontCardTitle = new("Segoe UI", 9f, FontStyle.Bold);

    /// <summary>
    /// Creates the folder on every call, so both reading and writing can assume it exists.
    /// </summary>
    private static string DosyaYolu()
    {
        string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName);
        Directory.CreateDirectory(klasor);
        return Path.Combine(klasor, FileName);
    }

    public static void TercihiYukle()
    {
        try
        {
            var yol = DosyaYolu();
            // Only the exact word "koyu", ignoring surrounding whitespace, selects the dark theme;
            // a missing file or any other content means light.
            Koyu = File.Exists(yol) && File.ReadAllText(yol).Trim() == "koyu";
        }
        catch { Koyu = false; }
    }

    public static void TercihiKaydet(bool koyu)
    {
        try { File.WriteAllText(DosyaYolu(), koyu ? "koyu" : "acik"); }
        catch { }
    }

    public static Panel MakeCard(bool vurgulu) => new()
    {
        BackColor = vurgulu ? Accent : Card,
        BorderStyle = BorderStyle.FixedSingle
    };

    /// <summary>
    /// Secondary button: card background, primary text color and a muted border.
    /// </summary>
    public static Button MakeGhostButton(string metin)
    {
        var b = YeniButon(metin, Card, TextPrimary);
        b.FlatAppearance.BorderColor = TextMuted;
        return b;
    }

    /// <summary>
    /// Primary button: accent background with white text and no border.
    /// </summary>
    public static Button MakeAccentButton(string metin)
    {
        var b = YeniButon(metin, Accent, Color.White);
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>
    /// Every button starts flat, bold, with a hand cursor and a 140 by 34 size; callers change the
    /// size where needed.
    /// </summary>
    private static Button YeniButon(string metin, Color arka, Color yazi) => new()
    {
        Text = metin, BackColor = arka, ForeColor = yazi, Font = FontBodyBold,
        FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Size = new Size(140, 34)
    };
}
