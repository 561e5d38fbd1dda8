/*
 * Shows a fixed-size dialog where the user types a license key. The activate button checks the key
 * online through OnlineLicense. Only a valid result saves the key, fills SonucDurum and closes the
 * dialog with DialogResult.OK. The exit button or Escape closes with Cancel and leaves SonucDurum
 * null, so the caller can tell which way the dialog ended.
 */
namespace SktTakip;

/// <summary>
/// Lisans anahtarı giriş ekranı: anahtar çevrimiçi doğrulanır, geçerliyse hatırlanır ve form OK ile kapanır.
/// </summary>
public class LicenseForm : Form
{
    private readonly TextBox txtAnahtar;
    private readonly Label lblDurum;
    private readonly Button btnEtkinlestir;

    /// <summary>
    /// Stays null unless a verification succeeded; it is set just before the form closes with OK.
    /// </summary>
    public OnlineLicense.Durum? SonucDurum { get; private set; }

    public LicenseForm(string baslik, string altBaslik)
    {
        Text = "Lisans Etkinleştirme";
        Width = 560; Height = 340;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Bg;
        Font = Theme.FontBody;

        Controls.Add(new Label
        {
            Text = baslik, ForeColor = Theme.TextPrimary, Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            Location = new Point(24, 20), AutoSize = true
        });
        Controls.Add(new Label
        {
            Text = altBaslik, ForeColor = Theme.TextSecondary, Font = Theme.FontBody,
            Location = new Point(26, 60), Size = new Size(500, 58)
        });
        Controls.Add(new Label
        {
            Text = "LİSANS ANAHTARI", ForeColor = Theme.TextSecondary, Font = Theme.FontCardTitle,
            Location = new Point(26, 124), AutoSize = true
        });

        txtAnahtar = new TextBox { Location = new Point(26, 146), Width = 492, Font = new Font("Consolas", 10f) };
        Controls.Add(txtAnahtar);

        lblDurum = new Label
        {
            ForeColor = Theme.TextMuted, Font = Theme.FontSmall,
            Location = new Point(26, 180), Size = new Size(492, 56)
        };
        Controls.Add(lblDurum);

        btnEtkinlestir = Theme.MakeAccentButton("🔑  Etkinleştir");
        btnEtkinlestir.Location = new Point(236, 244);
        btnEtkinlestir.Size = new Size(160, 38);
        // The async lambda awaits the check, so the dialog keeps handling messages while the
        // request is pending.
        btnEtkinlestir.Click += async (s, e) => await EtkinlestirAsync();
        Controls.Add(btnEtkinlestir);

        var btnCikis = Theme.MakeGhostButton("Çıkış");
        btnCikis.Location = new Point(406, 244);
        btnCikis.Size = new Size(112, 38);
        btnCikis.DialogResult = DialogResult.Cancel;
        Controls.Add(btnCikis);

        // Enter anywhere in the dialog starts activation; Escape presses the exit button, whose
        // Cancel result closes the form.
        AcceptButton = btnEtkinlestir;
        CancelButton = btnCikis;
    }

    private async Task EtkinlestirAsync()
    {
        // Disabling the button stops a second click or Enter from starting another check while one
        // is still pending.
        btnEtkinlestir.Enabled = false;
        lblDurum.ForeColor = Theme.TextMuted;
        lblDurum.Text = "Lisans doğrulanıyor, lütfen bekleyin…";

        var durum = await OnlineLicense.DogrulaAsync(txtAnahtar.Text);
        // The button is enabled again before the result is examined, so a rejected key can be
        // corrected and retried.
        btnEtkinlestir.Enabled = true;

        if (!durum.Valid)
        {
            lblDurum.ForeColor = Theme.TextPrimary;
            lblDurum.Text = "❌  " + durum.Message;
            return;
        }

        // This form stores the key only after a valid result, so a rejected entry does not
        // overwrite a key saved earlier.
        OnlineLicense.AktifAnahtariKaydet(txtAnahtar.Text);
        SonucDurum = durum;
        // Setting DialogResult to OK is how the caller of ShowDialog learns that activation
        // succeeded.
        DialogResult = DialogResult.OK;
        Close();
    }
}
