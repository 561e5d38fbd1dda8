namespace SktTakip;

/// <summary>
/// .NET 6+ derleyicisinin Windows Forms için ürettiği başlangıç ayarlarının net48 karşılığı.
/// </summary>
public static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
