/*
 * Shows a fixed update notice with no close button that names the new version. It has one status
 * line that other code rewrites through MesajGuncelle while the update runs.
 */
namespace SktTakip
{
    // Küçük, otomatik kapanan bilgi penceresi: yeni sürüm bulunduğunda gösterilir.
    public class GuncellemeForm : Form
    {
        private Label lblMesaj;

        public GuncellemeForm(string yeniSurum)
        {
            Text = "Güncelleme";
            Width = 440; Height = 190;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // With ControlBox off the title bar has no close button, so the window goes away only
            // when code closes it.
            ControlBox = false;
            BackColor = Theme.Bg;

            Controls.Add(new Label
            {
                Text = "🔄  Yeni sürüm bulundu: v" + yeniSurum,
                ForeColor = Theme.TextPrimary, Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Location = new Point(24, 22), AutoSize = true
            });

            lblMesaj = new Label
            {
                Text = "Hazırlanıyor…",
                ForeColor = Theme.Accent, Font = Theme.FontBodyBold,
                Location = new Point(26, 62), Size = new Size(390, 26)
            };
            Controls.Add(lblMesaj);

            Controls.Add(new Label
            {
                Text = "Program birazdan kapanıp otomatik olarak yeniden açılacaktır.\nLütfen bekleyin, pencereyi kapatmayın.",
                ForeColor = Theme.TextMuted, Font = Theme.FontSmall,
                Location = new Point(26, 100), Size = new Size(390, 50)
            });
        }

        // Worker thread'den aranabilir — UI thread'e marshal eder.
        public void MesajGuncelle(string mesaj)
        {
            // Calls that arrive after the form is disposed do nothing.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // Invoke blocks the calling thread until the UI thread has set the text. Failures
                // are ignored, such as the form closing between the check above and this call.
                try { Invoke(new Action(() => lblMesaj.Text = mesaj)); } catch { }
                return;
            }
            lblMesaj.Text = mesaj;
        }
    }
}
