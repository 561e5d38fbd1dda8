using System.Diagnostics;

namespace SktTakip
{
    public class HakkindaForm : Form
    {
        /// <summary>
        /// lisans may be null; every read of it below checks for null first.
        /// </summary>
        public HakkindaForm(OnlineLicense.Durum lisans)
        {
            Text = "Hakkında";
            Width = 520; Height = 480;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Theme.Bg;
            Font = Theme.FontBody;

            Controls.Add(new Label
            {
                Text = "EvmeDor", ForeColor = Theme.Accent, Font = new Font("Segoe UI", 22f, FontStyle.Bold),
                Location = new Point(26, 20), AutoSize = true, BackColor = Color.Transparent
            });
            Controls.Add(new Label
            {
                Text = "SKT Takip Sistemi", ForeColor = Theme.TextPrimary, Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                Location = new Point(28, 62), AutoSize = true, BackColor = Color.Transparent
            });
            Controls.Add(new Label
            {
                Text = "Sürüm " + AppUpdater.GuncelSurum, ForeColor = Theme.TextSecondary, Font = Theme.FontSmall,
                Location = new Point(28, 90), AutoSize = true, BackColor = Color.Transparent
            });

            // Lisans kartı
            var kart = Theme.MakeCard(false);
            kart.Location = new Point(26, 122);
            kart.Size = new Size(456, 118);
            Controls.Add(kart);

            // A null license or a blank company name shows "-".
            string firma = string.IsNullOrWhiteSpace(lisans?.CompanyName) ? "-" : lisans.CompanyName;
            // Checked in order: no license, unlimited, known remaining days, otherwise plain
            // "Aktif". With RemainingDays 12 the line reads "12 gün kaldı (bitiş: …)", with the
            // expiry converted to local time; if ExpiryUtc is null the date inside the parentheses
            // is empty.
            string ozet = lisans == null ? "-"
                        : lisans.Unlimited ? "Sınırsız lisans"
                        : lisans.RemainingDays is int g ? $"{g} gün kaldı (bitiş: {lisans.ExpiryUtc?.ToLocalTime():dd.MM.yyyy})"
                        : "Aktif";

            kart.Controls.Add(new Label
            {
                Text = "LİSANS BİLGİLERİ", ForeColor = Theme.TextSecondary, Font = Theme.FontCardTitle,
                Location = new Point(16, 12), AutoSize = true, BackColor = Color.Transparent
            });
            kart.Controls.Add(new Label
            {
                Text = $"Lisans sahibi:  {firma}\nDurum:  {ozet}\nBu kopya yalnızca yukarıdaki işletme için lisanslanmıştır.",
                ForeColor = Theme.TextPrimary, Font = Theme.FontBody,
                Location = new Point(16, 36), Size = new Size(424, 70), BackColor = Color.Transparent
            });

            // Copyright & fikir hakları
            Controls.Add(new Label
            {
                Text = "Copyright © 2026 EvmeDor. Tüm hakları saklıdır.\n\n" +
                       "Bu yazılım 5846 sayılı Fikir ve Sanat Eserleri Kanunu kapsamında\n" +
                       "korunmaktadır. İzinsiz çoğaltılması, dağıtılması, satılması veya\n" +
                       "tersine mühendislik yapılması yasaktır ve hukuki işlem gerektirir.",
                ForeColor = Theme.TextSecondary, Font = Theme.FontSmall,
                Location = new Point(28, 254), Size = new Size(456, 90), BackColor = Color.Transparent
            });

            // Lisans sözleşmesini aç butonu
            var btnSozlesme = Theme.MakeGhostButton("📄  Lisans Sözleşmesini Aç");
            btnSozlesme.Location = new Point(26, 356);
            btnSozlesme.Size = new Size(230, 38);
            btnSozlesme.Click += (s, e) => SozlesmeyiAc();
            Controls.Add(btnSozlesme);

            var btnKapat = Theme.MakeAccentButton("Kapat");
            btnKapat.Location = new Point(266, 356);
            btnKapat.Size = new Size(216, 38);
            btnKapat.Click += (s, e) => Close();
            Controls.Add(btnKapat);

            // Both Enter and Esc trigger Kapat, so either key closes the dialog.
            AcceptButton = btnKapat;
            CancelButton = btnKapat;
        }

        // LISANS_SOZLESMESI.txt'yi varsayılan metin düzenleyicide aç
        private void SozlesmeyiAc()
        {
            try
            {
                // The file is looked up next to the executable through AppContext.BaseDirectory,
                // not in the working directory.
                string yol = Path.Combine(AppContext.BaseDirectory, "LISANS_SOZLESMESI.txt");
                if (!File.Exists(yol))
                {
                    MessageBox.Show("Lisans sözleşmesi dosyası bulunamadı.", "Bilgi",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // UseShellExecute passes the path to the shell, which opens it with the program
                // associated with .txt files. A start failure lands in the catch below and is
                // shown as a warning box.
                Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Dosya açılamadı:\n" + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
