using System.Windows.Forms;

namespace SktTakip;

/// <summary>
/// Uzun süren bir işlem sırasında gösterilen basit bekleme penceresi; işlem bitince
/// <see cref="Form.Close"/> ile kapatılır.
/// </summary>
public class BeklemeForm : Form
{
    public BeklemeForm(string mesaj)
    {
        Text = "Lütfen bekleyin";
        Width = 340;
        Height = 130;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;

        BackColor = Theme.Bg;
        Controls.Add(new Label
        {
            Text = mesaj,
            ForeColor = Theme.TextPrimary,
            Font = Theme.FontBody,
            AutoSize = false,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Dock = DockStyle.Fill
        });
    }
}
