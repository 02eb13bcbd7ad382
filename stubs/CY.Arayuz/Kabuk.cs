// Stand-in for the CY platform (CY.Arayuz shell): starts a sector (--test, --ekran or the window), and
// the static navigation (Gezgin) and save helpers (KayitIslemleri) that the sector's screens call.
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    /// <summary>
    /// Runs the sector and returns the exit code: <c>--test</c> the failed decision tests,
    /// <c>--ekran &lt;folder&gt;</c> the scenarios that could not be rendered, otherwise 0 after the window.
    /// The <c>--test</c> path names no WPF type (the window code is in <see cref="Baslatici"/>), so it
    /// runs where WPF cannot load.
    /// </summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        if (Array.IndexOf(args, "--test") >= 0) return Testler(sektor);
        var i = Array.IndexOf(args, "--ekran");
        if (i >= 0) return Baslatici.Ekran(sektor, i + 1 < args.Length ? args[i + 1] : "ekran");
        return Baslatici.Pencereler(sektor);
    }

    internal static Davranis Davranislar(ArayuzSektoru sektor)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        return d;
    }

    internal static Sema SemaYukle(ArayuzSektoru sektor) => Sema.Yukle(sektor.GetType().Assembly);

    static int Testler(ArayuzSektoru sektor)
    {
        List<TestSonucu> sonuclar;
        try { sonuclar = KararTestleri.Calistir(Davranislar(sektor), SemaYukle(sektor)); }
        catch (Exception e) { Console.WriteLine("[HATA] başlatma: " + e.Message); return 1; }
        int hatali = 0;
        foreach (var s in sonuclar)
        {
            if (!s.Gecti) hatali++;
            Console.WriteLine(s.Gecti ? "[OK] " + s.Ad : $"[HATA] {s.Ad}: {s.Mesaj}");
        }
        Console.WriteLine($"{sonuclar.Count - hatali} passed, {hatali} failed");
        return hatali;
    }
}

/// <summary>The WPF start paths: screen rendering and the windows.</summary>
internal static class Baslatici
{
    /// <summary>Renders each "s:" screen scenario on a demo database to &lt;folder&gt;/&lt;Ad&gt;.png.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int Ekran(ArayuzSektoru sektor, string klasor)
    {
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Ui.TemaYukle(wpf.Resources);
        klasor = Path.GetFullPath(klasor);
        Directory.CreateDirectory(klasor);
        var gecici = Path.Combine(Path.GetTempPath(), "cy-ekran-" + Guid.NewGuid().ToString("N"));
        int hatali = 0;
        try
        {
            using var app = new Uygulama(Baslat.Davranislar(sektor), Baslat.SemaYukle(sektor), gecici);
            var yonetici = app.KullaniciOlustur("Ekran Yöneticisi", "yonetici@ekran.local", Guid.NewGuid().ToString("N"), "yonetici", null, null);
            app.Kimlik.OturumAc(app.Bul("sistem_kullanici", yonetici)!);
            app.DemoYukle();
            Kabuk.App = app;
            Kabuk.Sektor = sektor;
            Kabuk.EkranKipi = true;
            foreach (var s in sektor.EkranSenaryolari(app).ToList())
            {
                if (!s.Hedef.StartsWith("s:", StringComparison.Ordinal)) { Console.WriteLine($"[ATLANDI] {s.Ad}: {s.Hedef}"); continue; }
                try
                {
                    var kap = new ContentControl();
                    Ekranlar.SayfaCiz(app, s.Hedef[2..], false, s.Parametreler, null, kap);
                    var zemin = new Border { Padding = new Thickness(24), Child = kap };
                    zemin.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
                    PngYaz(new Border { Background = Brushes.White, Width = 1280, Child = zemin }, Path.Combine(klasor, s.Ad + ".png"));
                    Console.WriteLine("[OK] " + s.Ad);
                }
                catch (Exception e) { hatali++; Console.WriteLine($"[HATA] {s.Ad}: {KayitIslemleri.HataMetni(e)}"); }
            }
        }
        catch (Exception e) { hatali++; Console.WriteLine("[HATA] başlatma: " + KayitIslemleri.HataMetni(e)); }
        finally
        {
            Kabuk.App = null;
            try { Directory.Delete(gecici, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return hatali;
    }

    /// <summary>Lays the element out at its width (at least 900 high) and saves it as PNG.</summary>
    static void PngYaz(FrameworkElement e, string dosya)
    {
        for (int tur = 0; tur < 2; tur++)
        {
            e.Measure(new Size(e.Width, double.PositiveInfinity));
            e.Arrange(new Rect(0, 0, e.Width, Math.Min(8000, Math.Max(900, e.DesiredSize.Height))));
            e.UpdateLayout();
            // Lets queued work (bindings, deferred layout) run before the second pass.
            var cerceve = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => cerceve.Continue = false));
            Dispatcher.PushFrame(cerceve);
        }
        var bmp = new RenderTargetBitmap((int)e.Width, (int)Math.Ceiling(e.RenderSize.Height), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(e);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using var akis = File.Create(dosya);
        png.Save(akis);
    }

    /// <summary>The windows: first start when no user exists, then sign-in and the main window until it is closed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int Pencereler(ArayuzSektoru sektor)
    {
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Ui.TemaYukle(wpf.Resources);
        wpf.DispatcherUnhandledException += (_, e) => { e.Handled = true; Kabuk.Uyar(KayitIslemleri.HataMetni(e.Exception)); };
        Kabuk.Sektor = sektor;
        Uygulama? app = null;
        try
        {
            var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);
            var ilk = !File.Exists(Path.Combine(klasor, "veri.db"));
            app = new Uygulama(Baslat.Davranislar(sektor), Baslat.SemaYukle(sektor), klasor);
            Kabuk.App = app;
            // A first start left unfinished (no user yet) is offered again.
            ilk = ilk || app.Db.DegerTam("SELECT COUNT(*) FROM `sistem_kullanici`") == 0;
            string? eposta = null;
            if (ilk && (eposta = Formlar.IlkAcilis(sektor, app)) == null) return 0;
            while (true)
            {
                var kullanici = Formlar.Giris(sektor, app, eposta);
                if (kullanici == null) return 0;
                eposta = kullanici.Metin("eposta");
                app.Kimlik.OturumAc(kullanici);
                var ana = new AnaPencere(sektor, app);
                ana.ShowDialog();
                app.Kimlik.OturumKapat();
                if (!ana.CikisYapildi) return 0;
            }
        }
        catch (Exception e)
        {
            MessageBox.Show(KayitIslemleri.HataMetni(e), sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
        finally
        {
            Kabuk.App = null;
            app?.Dispose();
        }
    }
}

/// <summary>Opens records, forms, pages and documents in the running shell.</summary>
public static class Gezgin
{
    /// <summary>The new-record form with <paramref name="varsayilanlar"/> (an anonymous object) prefilled; the new id or null.</summary>
    public static long? YeniKayit(string varlik, object? varsayilanlar)
    {
        if (Kabuk.App is not { } app) return null;
        long? id = null;
        KayitIslemleri.Dene(app, () => id = KayitFormu.Yeni(app, varlik, varsayilanlar));
        if (id != null) KayitIslemleri.Duyur(varlik, id);
        return id;
    }

    /// <summary>Shows page <paramref name="ad"/> with its parameters (an anonymous object) in the main window.</summary>
    public static void Sayfa(string ad, object? parametreler = null) => Ekranlar.Sayfa(ad, parametreler, null);

    /// <summary>The record view.</summary>
    public static void Ac(string varlik, long id) => Ekranlar.Kayit(varlik, id);

    /// <summary>The edit form; true when saved.</summary>
    public static bool Duzenle(string varlik, long id)
    {
        if (Kabuk.App is not { } app) return false;
        var kaydedildi = false;
        KayitIslemleri.Dene(app, () => kaydedildi = KayitFormu.Duzenle(app, varlik, id));
        if (kaydedildi) KayitIslemleri.Duyur(varlik, id);
        return kaydedildi;
    }

    /// <summary>Writes document <paramref name="belge"/> of the record to a temporary HTML file and opens it with the system.</summary>
    public static void Yazdir(string varlik, long id, string belge)
    {
        if (Kabuk.App is not { } app) return;
        KayitIslemleri.Dene(app, () =>
        {
            if (!app.Motor.ErisimVar(varlik, id)) throw new Hata("Kayıt bulunamadı ya da erişiminiz yok.");
            var html = CY.Belge.BelgeYazici.Olustur(app, belge, id);
            var yol = Path.Combine(Path.GetTempPath(), $"{belge}-{id}.html");
            File.WriteAllText(yol, html, new UTF8Encoding(false));
            Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
        });
    }
}

/// <summary>Runs saves and deletes with the user's message on failure, and redraws views after a change.</summary>
public static class KayitIslemleri
{
    /// <summary>Runs <paramref name="islem"/>; on an error shows its message (each message of a DogrulamaHatasi) and returns false.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try { islem(); return true; }
        catch (Exception e) { Kabuk.Uyar(HataMetni(e)); return false; }
    }

    /// <summary>Draws the open view again when it shows table <paramref name="varlik"/>.</summary>
    public static void Duyur(string varlik, long? id = null) => Kabuk.Duyur(varlik);

    internal static string HataMetni(Exception e)
    {
        while (e is System.Reflection.TargetInvocationException { InnerException: { } ic }) e = ic;
        return e switch
        {
            DogrulamaHatasi dg when dg.Hatalar.Count > 0 => string.Join("\n", dg.Hatalar.Values.Distinct()),
            Hata => e.Message,
            _ => "Beklenmeyen hata: " + e.Message,
        };
    }
}

/// <summary>The running shell's state: the application, the main window's content host and the view history.</summary>
internal static class Kabuk
{
    internal static Uygulama? App;
    internal static ArayuzSektoru? Sektor;
    internal static bool EkranKipi;
    internal static AnaPencere? Pencere;

    // The open view: its table (null for pages and dashboards) and how to draw it again.
    static (string? Tablo, Action Ciz)? mevcut;
    static readonly Stack<Action> gecmis = new();
    // 0 = new view (goes to history), 1 = back (scroll to top, no history), 2 = redraw in place.
    static int kip;

    internal static void Sifirla() { mevcut = null; gecmis.Clear(); }

    internal static bool GeriVar => gecmis.Count > 0;

    /// <summary>Puts <paramref name="icerik"/> into the main window; <paramref name="ciz"/> draws the same view again.</summary>
    internal static void Goster(UIElement icerik, string? tablo, Action ciz)
    {
        if (Pencere == null) return;
        if (kip == 0 && mevcut is { } m) gecmis.Push(m.Ciz);
        mevcut = (tablo, ciz);
        Pencere.Icerik(icerik, kip != 2, gecmis.Count > 0);
    }

    internal static void Geri()
    {
        if (gecmis.Count > 0) Kipte(1, gecmis.Pop());
    }

    internal static void Duyur(string varlik)
    {
        if (mevcut is { } m && m.Tablo == varlik) Kipte(2, m.Ciz);
    }

    static void Kipte(int k, Action a)
    {
        var onceki = kip;
        kip = k;
        try { a(); } finally { kip = onceki; }
    }

    /// <summary>Shows a message over the active window (on the console while rendering screens).</summary>
    internal static void Uyar(string mesaj)
    {
        if (EkranKipi) { Console.WriteLine("[UYARI] " + mesaj); return; }
        var sahip = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        if (sahip != null) MessageBox.Show(sahip, mesaj, sahip.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        else MessageBox.Show(mesaj, Sektor?.Marka.Ad ?? "", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    internal static void Bekle(Action a)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try { a(); } finally { Mouse.OverrideCursor = null; }
    }
}
