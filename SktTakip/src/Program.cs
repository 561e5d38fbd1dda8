/*
 * Starts the desktop application, letting only one copy run per Windows session. It first checks
 * for a newer version, and if an installer starts, it exits so the installer can replace the
 * program files. Otherwise it validates the remembered license key, falls back to the key-entry
 * form when that fails, warns when expiry is near and opens the main form with the resulting
 * license state. Long asynchronous work runs inside the Shown handler of a modal dialog, which
 * stays open until the task finishes and closes it.
 */
namespace SktTakip;

static class Program
{
    private static Mutex? _tekilMutex;

    [STAThread]
    static void Main()
    {
        // The Local\ prefix scopes the mutex to the current Windows session, so copies running in
        // other sessions are not blocked.
        _tekilMutex = new Mutex(false, @"Local\EvmeDor_SktTakip_TekilCalisma");
        bool kilitAlindi;
        try
        {
            // Waits up to three seconds, giving a copy that is just exiting time to release the
            // lock before this one gives up.
            kilitAlindi = _tekilMutex.WaitOne(TimeSpan.FromSeconds(3), false);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without releasing the mutex; the wait still grants
            // ownership, so the lock counts as taken.
            kilitAlindi = true;
        }

        if (!kilitAlindi)
        {
            MessageBox.Show(
                "EvmeDor SKT Takip Sistemi zaten açık.\n\nProgram görünmüyorsa görev çubuğunu kontrol edin veya bilgisayarı yeniden başlatıp tekrar deneyin.",
                "Program Zaten Çalışıyor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        bool guncellemeBaslatildi = false;
        try
        {
            guncellemeBaslatildi = Calistir();
        }
        finally
        {
            // ReleaseMutex throws if this thread does not own the mutex; that error is ignored so
            // Dispose still runs, and both happen before any Environment.Exit below.
            try { _tekilMutex.ReleaseMutex(); } catch { }
            _tekilMutex.Dispose();
        }

        if (guncellemeBaslatildi)
            Environment.Exit(0);
    }

    /// <summary>true dönerse çağıran, kurulumun çalışabilmesi için süreci sonlandırır.</summary>
    static bool Calistir()
    {
        ApplicationConfiguration.Initialize();
        Theme.TercihiYukle();

        // Both handlers only show a message box; ThreadException covers exceptions on the UI
        // thread and UnhandledException covers those on other threads.
        Application.ThreadException += (_, e) => HataGoster(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => HataGoster(e.ExceptionObject as Exception);

        // Updates are checked before licensing, so once an installer starts, this process never
        // reaches the license prompt.
        if (GuncellemeKontroluVeUygula())
            return true;

        var durum = LisansAkisiniCalistir();
        if (durum == null)
            return false;

        // Warns at seven days or fewer: a RemainingDays of 7, or 0 for expiry today, shows the
        // box, while 8 does not; unlimited and dateless licenses skip the warning.
        if (durum.Valid && !durum.Unlimited && durum.RemainingDays.HasValue)
        {
            int kalan = durum.RemainingDays.Value;
            if (kalan <= 7)
            {
                MessageBox.Show(
                    $"Lisansınızın süresi {kalan} gün içinde dolacak.\n\n" +
                    "Kesintisiz kullanım için satıcınızla iletişime geçebilirsiniz.",
                    "Lisans Süresi Yaklaşıyor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        Application.Run(new MainForm(durum));
        return false;
    }

    /// <summary>Sunucudaki sürüm mevcut sürümden yeniyse indirip kurulumu başlatır:
    /// kurulum başladıysa true döner (çağıran, eski sürümün dosya kilitlerini
    /// bırakması için çıkmalı).</summary>
    static bool GuncellemeKontroluVeUygula()
    {
        AppUpdater.SurumBilgisi? surum;
        try
        {
            // Blocks synchronously; any failure, such as having no connection, just skips the
            // update.
            surum = AppUpdater.SunucudakiSurumuAlAsync().GetAwaiter().GetResult();
        }
        catch
        {
            return false; // sunucuya ulaşılamadı — mevcut sürümle devam, sessizce
        }

        if (surum == null || !AppUpdater.YeniSurumVarMi(surum.Version))
            return false;

        using var form = new GuncellemeForm(surum.Version);
        bool basarili = false;
        string? hata = null;

        // The download starts only once the dialog is shown, so its progress callback can update
        // the dialog. The handler closes the form on both success and failure, and the captured
        // flags are read after ShowDialog returns.
        form.Shown += async (_, _) =>
        {
            try
            {
                await AppUpdater.IndirVeKurulumuBaslatAsync(surum, form.MesajGuncelle);
                basarili = true;
            }
            catch (Exception ex)
            {
                hata = ex.Message;
            }
            form.Close();
        };

        form.ShowDialog();

        if (!basarili)
        {
            MessageBox.Show($"Güncelleme yapılamadı:\n{hata ?? "Bilinmeyen hata"}\n\n" +
                            "Program mevcut sürümle devam edecek. Bir sonraki açılışta tekrar denenecektir.",
                "Güncelleme Başarısız", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // True makes Main exit after the single-instance mutex has been released.
        return true; // kurulum başladı — çağıran çıkacak
    }

    /// <summary>
    /// Açılıştaki lisans akışı — önce bulut doğrulama dene, geçmiyorsa anahtar giriş ekranını göster.
    /// null dönerse kullanıcı programı tamamen kapattı, çağıran çıkmalı.
    /// </summary>
    static OnlineLicense.Durum? LisansAkisiniCalistir()
    {
        string? hatirlanan = OnlineLicense.AktifAnahtariOku();
        if (!string.IsNullOrEmpty(hatirlanan))
        {
            // DogrulaAsync is already running once it is passed in, before the waiting dialog
            // opens; the dialog only waits for it.
            var ilk = BekleVeSonucAl(OnlineLicense.DogrulaAsync(hatirlanan), "Lisans kontrol ediliyor…");
            if (ilk.Valid)
                return ilk;

            // Geçmiyorsa (iptal edilmiş / süresi dolmuş / internet yok ve tolerans doldu) → anahtar ekranını göster.
            return AnahtarEkraniniGoster(ilk);
        }

        return AnahtarEkraniniGoster(null);
    }

    static OnlineLicense.Durum? AnahtarEkraniniGoster(OnlineLicense.Durum? oncekiDurum)
    {
        string baslik = "🛒  SKT Takip Sistemi";
        string altBaslik = "Programı kullanmak için satıcınızdan aldığınız lisans anahtarını girin.";
        if (oncekiDurum != null)
        {
            // Only the case with no cache and no server response leaves OfflineGunSayisi null
            // while SunucuUlasilamadi is set, because every result read from the cache carries a
            // day count.
            if (oncekiDurum.SunucuUlasilamadi && oncekiDurum.OfflineGunSayisi == null)
            {
                // İnternet yok VE bu cihazda hiç önbellek yok → bu ilk açılış, tamamen engelleyici
                baslik = "📡  İnternet Bağlantısı Gerekli";
                altBaslik = "İlk etkinleştirme için internete bağlı olmanız gerekiyor. Bağlantınızı kontrol edip anahtarınızı tekrar girin.";
            }
            else if (oncekiDurum.Message.Contains("iptal edilmiştir"))
            {
                // Chosen by matching OnlineLicense's revoked wording, so the two texts must change
                // together.
                baslik = "⛔  Lisans İptal Edildi";
                altBaslik = oncekiDurum.Message + "\nYeni bir anahtar için satıcınızla iletişime geçin.";
            }
            else if (oncekiDurum.Message.Contains("Çevrimdışı kullanım süresi"))
            {
                // Matches the wording of the expired offline-tolerance message in OnlineLicense.
                baslik = "📡  İnternet Bağlantısı Gerekli";
                altBaslik = oncekiDurum.Message;
            }
            else
            {
                baslik = "⏳  Lisans Doğrulanamadı";
                altBaslik = oncekiDurum.Message + "\nDevam etmek için geçerli bir lisans anahtarı girin.";
            }
        }

        using var form = new LicenseForm(baslik, altBaslik);
        // Null unless the form closed with OK and a valid result; the caller treats null as the
        // user quitting.
        if (form.ShowDialog() != DialogResult.OK || form.SonucDurum == null || !form.SonucDurum.Valid)
            return null;

        return form.SonucDurum;
    }

    /// <summary>Uzun süren bir doğrulama sırasında bekleme penceresi gösterir.</summary>
    static OnlineLicense.Durum BekleVeSonucAl(Task<OnlineLicense.Durum> task, string mesaj)
    {
        using var bekle = new BeklemeForm(mesaj);
        OnlineLicense.Durum? sonuc = null;
        Exception? hata = null;

        bekle.Shown += async (_, _) =>
        {
            try
            {
                // Any exception becomes an invalid Durum carrying its message, so the caller still
                // gets a result.
                sonuc = await task;
            }
            catch (Exception ex)
            {
                hata = ex;
                sonuc = new OnlineLicense.Durum { Valid = false, Message = ex.Message };
            }
            bekle.Close();
        };

        bekle.ShowDialog();

        // Covers the dialog closing before the handler has set a result.
        return sonuc ?? new OnlineLicense.Durum { Valid = false, Message = hata?.Message ?? "Bilinmeyen hata." };
    }

    /// <summary>Beklenmeyen bir WinForms yönetilmeyen hatasında bile programın sessizce ölmesini önler.</summary>
    static void HataGoster(Exception? ex)
    {
        // Wrapped so that a failure while reporting an error cannot throw again from inside the
        // handler.
        try
        {
            MessageBox.Show(
                "Beklenmeyen bir hata oluştu:\n\n" + (ex?.Message ?? "Bilinmeyen hata") +
                "\n\nProgram çalışmaya devam edecek. Sorun sürerse bu mesajı satıcınıza iletin.",
                "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch { }
    }
}
