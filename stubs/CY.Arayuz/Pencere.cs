// Stand-in for the CY platform (CY.Arayuz shell): the main window (menu by role, notice bar, content
// host) and the views it shows: dashboard, lists, record views, pages, reports, settings and users.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

internal sealed class AnaPencere : Window
{
    readonly Uygulama app;
    readonly ContentControl govde = new();
    readonly ScrollViewer kaydirici;
    readonly Button geri;
    readonly Border bildirim = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(12, 8, 12, 8), BorderThickness = new Thickness(4, 0, 0, 0) };
    readonly TextBlock bildirimMetni = new() { TextWrapping = TextWrapping.Wrap };
    readonly DispatcherTimer sayac = new() { Interval = TimeSpan.FromSeconds(5) };
    readonly List<Button> menu = new();
    // The notice bar shows a warning or an error.
    bool agir;

    /// <summary>True when the user signed out (the shell shows the sign-in again).</summary>
    public bool CikisYapildi { get; private set; }

    public AnaPencere(ArayuzSektoru sektor, Uygulama app)
    {
        this.app = app;
        Title = sektor.Marka.Ad;
        Width = 1360; Height = 860; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        Language = XmlLanguage.GetLanguage("tr-TR");
        SetResourceReference(BackgroundProperty, "CardAltBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        geri = Cizim.Dugme("← Geri", Kabuk.Geri, "hayalet");
        geri.IsEnabled = false;
        geri.Margin = new Thickness(16, 10, 8, 0);
        geri.VerticalAlignment = VerticalAlignment.Top;
        bildirim.Child = bildirimMetni;
        bildirim.Margin = new Thickness(8, 10, 24, 0);
        bildirim.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        bildirimMetni.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        sayac.Tick += (_, _) => { sayac.Stop(); bildirim.Visibility = Visibility.Collapsed; };
        var ust = new DockPanel();
        DockPanel.SetDock(geri, Dock.Left);
        ust.Children.Add(geri);
        ust.Children.Add(bildirim);

        kaydirici = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border { Padding = new Thickness(24, 12, 24, 24), Child = govde },
        };
        var sag = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        sag.Children.Add(ust);
        sag.Children.Add(kaydirici);

        var kok = new DockPanel();
        var sol = MenuPaneli(sektor);
        DockPanel.SetDock(sol, Dock.Left);
        kok.Children.Add(sol);
        kok.Children.Add(sag);
        Content = kok;

        Action<string, string> dinle = (tur, mesaj) => Dispatcher.InvokeAsync(() => Bildir(tur, mesaj));
        app.Bildirim += dinle;
        Kabuk.Pencere = this;
        Kabuk.Sifirla();
        Loaded += (_, _) => Ekranlar.Pano();
        Closed += (_, _) =>
        {
            app.Bildirim -= dinle;
            sayac.Stop();
            if (Kabuk.Pencere == this) Kabuk.Pencere = null;
            Kabuk.Sifirla();
        };
    }

    /// <summary>The left column: brand, signed-in user, the menu by role and sign-out.</summary>
    UIElement MenuPaneli(ArayuzSektoru sektor)
    {
        string firma;
        try { firma = app.Ayar("firma_adi") is { Length: > 0 } f ? f : app.Tanim.Ad; } catch (Exception) { firma = app.Tanim.Ad; }
        var kimlik = app.Kimlik;
        var ust = new StackPanel { Margin = new Thickness(16, 16, 16, 12) };
        ust.Children.Add(Cizim.Yazi(sektor.Marka.Ad, 18, kalin: true));
        ust.Children.Add(Cizim.Yazi(firma, 12, soluk: true));
        ust.Children.Add(Cizim.Yazi(kimlik.KullaniciAdSoyad + " · " + Ekranlar.RolAdi(kimlik.Rol), 12, soluk: true));

        var liste = new StackPanel { Margin = new Thickness(8, 0, 8, 8) };
        void Baslik(string s) => liste.Children.Add(Cizim.Yazi(s, 11, soluk: true, kalin: true, kenar: new Thickness(10, 14, 0, 4)));
        void Oge(string s, Action ac)
        {
            Button b = null!;
            b = Cizim.Dugme(s, () => { Sec(b); ac(); }, menude: true);
            menu.Add(b);
            liste.Children.Add(b);
        }
        Oge("Pano", Ekranlar.Pano);
        // Child tables (diyet_kalem) are edited inside their parent; the access log is not a list to browse.
        var altlar = app.Tanim.Tablolar.Values.Select(t => t.Alt?.Tablo).OfType<string>().ToHashSet();
        var tablolar = app.Tanim.Tablolar.Where(t => !altlar.Contains(t.Key) && t.Key != "not_erisim" && kimlik.Izin(t.Key, "oku")).ToList();
        foreach (var (grup, tanim) in new[] { ("KAYITLAR", false), ("TANIMLAR", true) })
        {
            var grupta = tablolar.Where(t => t.Value.Tanim == tanim).ToList();
            if (grupta.Count > 0) Baslik(grup);
            foreach (var (v, t) in grupta) Oge(t.Baslik.Length > 0 ? t.Baslik : v, () => Ekranlar.Liste(v));
        }
        // A page tied to a table (Yetki, else Tablo) is offered to roles that may read that table.
        var sayfalar = app.Davranis.Sayfalar.Keys.Where(s => app.Tanim.Sayfalar.GetValueOrDefault(s)?.YetkiTablosu is not { } tb || kimlik.Izin(tb, "oku")).ToList();
        if (sayfalar.Count > 0) Baslik("SAYFALAR");
        foreach (var s in sayfalar) Oge(Ekranlar.SayfaBasligi(app, s, false), () => Ekranlar.Sayfa(s, null, null));
        if (app.Davranis.Raporlar.Count > 0) Baslik("RAPORLAR");
        foreach (var r in app.Davranis.Raporlar.Keys) Oge(Ekranlar.SayfaBasligi(app, r, true), () => Ekranlar.Sayfa(r, null, null, true));
        if (kimlik.Yonetici)
        {
            Baslik("YÖNETİM");
            Oge("Ayarlar", Ekranlar.Ayarlar);
            Oge("Kullanıcılar", Ekranlar.Kullanicilar);
        }
        if (menu.Count > 0) Sec(menu[0]);

        var cikis = Cizim.Dugme("Oturumu kapat", () => { CikisYapildi = true; Close(); }, menude: true);
        cikis.Margin = new Thickness(8, 8, 8, 12);
        var panel = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        DockPanel.SetDock(cikis, Dock.Bottom);
        panel.Children.Add(ust);
        panel.Children.Add(cikis);
        panel.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = liste });
        var kenar = new Border { Width = 250, BorderThickness = new Thickness(0, 0, 1, 0), Child = panel };
        kenar.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kenar.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kenar;
    }

    void Sec(Button secili)
    {
        foreach (var b in menu)
        {
            if (b == secili) b.SetResourceReference(BackgroundProperty, "AccentSoftBrush");
            else b.Background = Brushes.Transparent;
            b.FontWeight = b == secili ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>Shows a view; <paramref name="basaKaydir"/> is false when the same view is drawn again.</summary>
    internal void Icerik(UIElement icerik, bool basaKaydir, bool geriVar)
    {
        govde.Content = icerik;
        if (basaKaydir) kaydirici.ScrollToTop();
        geri.IsEnabled = geriVar;
    }

    /// <summary>
    /// A notice from <see cref="Uygulama.Bildir"/>: shown at the top for a few seconds. While the bar shows a
    /// warning or an error, later notices are added under it, so a save's own success notice does not hide it.
    /// </summary>
    void Bildir(string tur, string mesaj)
    {
        var ekle = bildirim.Visibility == Visibility.Visible && agir;
        bildirimMetni.Text = ekle ? bildirimMetni.Text + "\n" + mesaj : mesaj;
        if (!ekle || tur == "hata")
            bildirim.SetResourceReference(Border.BorderBrushProperty, tur switch
            {
                "basari" => "OkBrush",
                "uyari" => "WarnBrush",
                "hata" => "DangerBrush",
                _ => "AccentBrush",
            });
        agir = ekle || tur is "uyari" or "hata";
        bildirim.Visibility = Visibility.Visible;
        sayac.Stop();
        sayac.Interval = TimeSpan.FromSeconds(agir ? 10 : 5);
        sayac.Start();
    }
}

/// <summary>The views of the main window. Each draws itself into the content host through <see cref="Kabuk.Goster"/>.</summary>
internal static class Ekranlar
{
    static readonly Dictionary<string, string> Roller = new()
    {
        ["yonetici"] = "Yönetici", ["uzman"] = "Uzman", ["sekreter"] = "Sekreter", ["mali_musavir"] = "Mali müşavir",
    };

    internal static string RolAdi(string? rol) => rol == null ? "" : Roller.GetValueOrDefault(rol) ?? rol;

    /// <summary>Builds a view; a failure shows its message instead.</summary>
    static void Goster(string? tablo, Action ciz, Func<UIElement> yap)
    {
        UIElement e;
        try { e = yap(); } catch (Exception x) { e = Cizim.Hatali(KayitIslemleri.HataMetni(x)); }
        Kabuk.Goster(e, tablo, ciz);
    }

    /// <summary>An element from a sector callback; a failure becomes its message.</summary>
    static UIElement? Parca(Func<object?> f)
    {
        try { return f() as UIElement; }
        catch (Exception x) when (!Kabuk.EkranKipi) { return Cizim.Hatali(KayitIslemleri.HataMetni(x)); }
    }

    // ── Dashboard ───────────────────────────────────────────────────────────

    internal static void Pano()
    {
        if (Kabuk.App is not { } app) return;
        Goster(null, Pano, () =>
        {
            var ogeler = new List<UIElement> { Cizim.BaslikSatiri("Pano", app.Kimlik.KullaniciAdSoyad, Array.Empty<UIElement>()) };
            foreach (var (sira, f) in app.Davranis.Panolar)
                if (Parca(() => f(app)) is { } e)
                    ogeler.Add(Ui.Kart(e, app.Tanim.Pano.GetValueOrDefault(sira.ToString(CultureInfo.InvariantCulture))));
            return Ui.Dikey(16, ogeler.ToArray());
        });
    }

    // ── Lists and record views ─────────────────────────────────────────────

    /// <summary>Fields the shell never shows: the encrypted payloads (their cards are DetayEk elements).</summary>
    internal static bool Gizli(string alan) => alan is "sifreli" or "sifreli_ekler";

    internal static string Etiket(VarlikTanim t, string alan) =>
        t.Alanlar.TryGetValue(alan, out var a) && a.Etiket.Length > 0 ? a.Etiket
        : alan.Length == 0 ? alan : char.ToUpper(alan[0], CultureInfo.InvariantCulture) + alan[1..].Replace('_', ' ');

    static string SanalGoster(Uygulama app, string v, VarlikTanim t, Func<Kayit, Uygulama, object?> hesap, string alan, Kayit k)
    {
        try
        {
            var d = hesap(k, app);
            return !t.Alanlar.ContainsKey(alan) && d is decimal or double ? Tr.SayiKisa(d, 2) : app.Goster(v, alan, d);
        }
        catch (Exception) { return "?"; }
    }

    internal static void Liste(string v)
    {
        if (Kabuk.App is not { } app) return;
        Goster(v, () => Liste(v), () =>
        {
            var t = app.Tanim.Tablo(v);
            if (!app.Kimlik.Izin(v, "oku")) return Cizim.Hatali("Bu listeyi görme yetkiniz yok.");
            var satirlar = app.Listele(v, app.Motor.ErisimKosulu(v), "id DESC");
            var alanlar = (t.Liste.Count > 0 ? t.Liste : t.Alanlar.Where(a => a.Value.Formul == null && !Gizli(a.Key)).Select(a => a.Key).Take(6)).ToList();
            var sanallar = app.Davranis.Sanallar.GetValueOrDefault(v) ?? new();
            var sutunlar = alanlar.Concat(sanallar.Select(s => s.Alan)).Select(a => (TabloSutunu)Etiket(t, a)).ToList();
            var hucreler = satirlar.Select(r => alanlar.Select(a => (object?)app.Goster(v, a, r[a]))
                .Concat(sanallar.Select(s => (object?)SanalGoster(app, v, t, s.Hesap, s.Alan, r))).ToArray()).ToList();
            Func<int, string?>? renk = null;
            if (app.Davranis.SatirRenkleri.TryGetValue(v, out var sr))
                renk = i => { try { return sr(satirlar[i], app); } catch (Exception) { return null; } };
            var aksiyonlar = new List<UIElement>();
            if (app.Kimlik.Izin(v, "yaz")) aksiyonlar.Add(Ui.Buton("Yeni", "ana", "ekle", () => Gezgin.YeniKayit(v, null)));
            var p = Ui.Dikey(16, Cizim.BaslikSatiri(t.Baslik.Length > 0 ? t.Baslik : v, satirlar.Count + " kayıt", aksiyonlar),
                Ui.Kart(Ui.Tablo(sutunlar, hucreler, renk, i => Gezgin.Ac(v, satirlar[i].Id), "Kayıt yok.")));
            return p;
        });
    }

    /// <summary>The record view: values, Sanal values, DetayEk elements, and edit, delete, print and page buttons.</summary>
    internal static void Kayit(string v, long id)
    {
        if (Kabuk.App is not { } app) return;
        Goster(v, () => Kayit(v, id), () =>
        {
            var t = app.Tanim.Tablo(v);
            var k = app.Motor.ErisimVar(v, id) ? app.Bul(v, id) : null;
            if (k == null)
                return Ui.Dikey(16, Cizim.BaslikSatiri(t.Tekil, null, Array.Empty<UIElement>()), Cizim.Hatali("Kayıt bulunamadı ya da erişiminiz yok."));
            var sanallar = app.Davranis.Sanallar.GetValueOrDefault(v) ?? new();
            var degerler = new List<KeyValuePair<string, object>>();
            // Encrypted fields hold a placeholder; their content is the DetayEk card's.
            foreach (var (ad, a) in t.Alanlar)
                if (!Gizli(ad) && a.Tip != "sifreli" && !sanallar.Any(s => s.Alan == ad) && app.Goster(v, ad, k[ad]) is { Length: > 0 } g)
                    degerler.Add(new(Etiket(t, ad), g));
            foreach (var s in sanallar)
                if (SanalGoster(app, v, t, s.Hesap, s.Alan, k) is { Length: > 0 } g)
                    degerler.Add(new(Etiket(t, s.Alan), g));

            var aksiyonlar = new List<UIElement>();
            var yaz = app.Kimlik.Izin(v, "yaz");
            if (yaz) aksiyonlar.Add(Ui.Buton("Düzenle", "ikincil", "duzenle", () => Gezgin.Duzenle(v, id)));
            foreach (var (belge, bt) in app.Tanim.Belgeler)
                if (bt.Tablo == v && app.Davranis.Belgeler.ContainsKey(belge)
                    && (!app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) || kosul(k, app)))
                    aksiyonlar.Add(Ui.Buton(bt.Baslik.Length > 0 ? bt.Baslik : belge, "ikincil", "yazdir", () => Gezgin.Yazdir(v, id, belge)));
            foreach (var (sayfa, st) in app.Tanim.Sayfalar)
                if (st.Tablo == v && app.Davranis.Sayfalar.ContainsKey(sayfa))
                    aksiyonlar.Add(Ui.Buton(SayfaBasligi(app, sayfa, false), "ikincil", "belge",
                        () => Sayfa(sayfa, new Dictionary<string, string> { ["v"] = v }, id)));
            if (yaz) aksiyonlar.Add(Ui.Buton("Sil", "tehlike", null, () => Sil(app, v, id)));

            // The record's name as the user reads it (a date, a referenced record's name, …), else "#id".
            var isim = t.Gorunum is { } ga && app.Goster(v, ga, k[ga]) is { Length: > 0 } gs ? gs : "#" + id;
            var p = Ui.Dikey(16, Cizim.BaslikSatiri(t.Tekil + " · " + isim, null, aksiyonlar),
                Ui.Kart(degerler.Count > 0 ? Ui.TanimListesi(degerler, 2) : Cizim.Yazi("Değer yok.", 13, soluk: true), "Bilgiler"));
            foreach (var f in app.Davranis.DetayEkler.GetValueOrDefault(v) ?? new())
                if (Parca(() => f(k, app)) is { } e) p.Children.Add(Ui.Kart(e));
            return p;
        });
    }

    static void Sil(Uygulama app, string v, long id)
    {
        var sahip = Kabuk.Pencere;
        var soru = "Bu kayıt silinsin mi? Bu işlem geri alınamaz.";
        if ((sahip != null ? MessageBox.Show(sahip, soru, sahip.Title, MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(soru, "", MessageBoxButton.YesNo, MessageBoxImage.Question)) != MessageBoxResult.Yes) return;
        if (!KayitIslemleri.Dene(app, () => app.Sil(v, id))) return;
        if (Kabuk.GeriVar) Kabuk.Geri();
        else Liste(v);
    }

    // ── Pages and reports ──────────────────────────────────────────────────

    internal static string SayfaBasligi(Uygulama app, string ad, bool rapor) =>
        (rapor ? app.Tanim.Raporlar.GetValueOrDefault(ad) : app.Tanim.Sayfalar.GetValueOrDefault(ad)?.Baslik) is { Length: > 0 } b ? b : ad;

    /// <summary>Shows page (or report) <paramref name="ad"/> in the main window.</summary>
    internal static void Sayfa(string ad, object? parametreler, long? id, bool rapor = false)
    {
        if (Kabuk.App is not { } app) return;
        var kap = new ContentControl();
        var b = SayfaCiz(app, ad, rapor, parametreler, id, kap);
        // Going back shows the page with the parameters it had last.
        Kabuk.Goster(kap, null, () => Sayfa(ad, new Dictionary<string, string>(b.Parametreler), id, rapor));
    }

    /// <summary>
    /// Draws page or report <paramref name="ad"/> into <paramref name="kap"/>; the context's Yenile draws it
    /// again in the same place with its (possibly changed) Parametreler. Used by the window and by --ekran.
    /// </summary>
    internal static SayfaBaglami SayfaCiz(Uygulama app, string ad, bool rapor, object? parametreler, long? id, ContentControl kap)
    {
        SayfaBaglami? b = null;
        void Ciz() => kap.Content = SayfaGovdesi(app, ad, rapor, b!);
        b = new SayfaBaglami(parametreler, id, Ciz);
        Ciz();
        return b;
    }

    static UIElement SayfaGovdesi(Uygulama app, string ad, bool rapor, SayfaBaglami b)
    {
        var baslik = SayfaBasligi(app, ad, rapor);
        if (!(rapor ? app.Davranis.Raporlar : app.Davranis.Sayfalar).TryGetValue(ad, out var f))
            return Ui.Dikey(16, Cizim.BaslikSatiri(baslik, null, Array.Empty<UIElement>()), Cizim.Hatali("Bu sayfa kayıtlı değil: " + ad));
        if (!rapor && app.Tanim.Sayfalar.GetValueOrDefault(ad)?.YetkiTablosu is { } tablo && !app.Kimlik.Izin(tablo, "oku"))
            return Ui.Dikey(16, Cizim.BaslikSatiri(baslik, null, Array.Empty<UIElement>()), Cizim.Hatali("Bu sayfayı görme yetkiniz yok."));
        object? sonuc;
        try { sonuc = f(app, b); }
        catch (Exception x) when (!Kabuk.EkranKipi) { sonuc = Cizim.Hatali(KayitIslemleri.HataMetni(x)); }
        if (sonuc is SayfaIcerigi si)
            return Ui.Dikey(16, Cizim.BaslikSatiri(si.Baslik is { Length: > 0 } sb ? sb : baslik, si.AltBaslik, si.Aksiyonlar), si.Icerik);
        return Ui.Dikey(16, Cizim.BaslikSatiri(baslik, null, Array.Empty<UIElement>()), sonuc as UIElement ?? Cizim.Yazi("Sayfa boş.", 13, soluk: true));
    }

    // ── Administration ─────────────────────────────────────────────────────

    /// <summary>
    /// The office's name, address and phone (printed on documents), and under "Program ayarları" the schema's
    /// sector settings (a drop-down where the schema lists options), saved with AyarYaz.
    /// </summary>
    internal static void Ayarlar()
    {
        if (Kabuk.App is not { } app) return;
        Goster(null, Ayarlar, () =>
        {
            if (!app.Kimlik.Yonetici) return Cizim.Hatali("Ayarları yalnızca yönetici değiştirebilir.");
            var okuyucular = new List<(string Anahtar, Func<string> Oku)>();
            var ofis = new List<(string, UIElement)>();
            var program = new List<(string, UIElement)>();
            void Ekle(List<(string, UIElement)> satirlar, string anahtar, string etiket, string deger, IReadOnlyDictionary<string, string>? secenekler = null)
            {
                if (secenekler is { Count: > 0 })
                {
                    // "—" stores an empty value, which reads back as the schema's default.
                    var c = Girdi.Secim(secenekler.Select(x => ((object)x.Key, x.Value)), deger.Length > 0 ? deger : null);
                    c.Width = 360;
                    c.HorizontalAlignment = HorizontalAlignment.Left;
                    okuyucular.Add((anahtar, () => (c.SelectedItem as ComboBoxItem)?.Tag as string ?? ""));
                    satirlar.Add((etiket, c));
                    return;
                }
                var kutu = new TextBox { Text = deger, Width = 360, HorizontalAlignment = HorizontalAlignment.Left };
                okuyucular.Add((anahtar, () => kutu.Text.Trim()));
                satirlar.Add((etiket, kutu));
            }
            Ekle(ofis, "firma_adi", (Kabuk.Sektor?.FirmaEtiketi ?? "Firma") + " adı", app.Ayar("firma_adi") ?? "");
            Ekle(ofis, "firma_adres", "Adres", app.Ayar("firma_adres") ?? "");
            Ekle(ofis, "firma_telefon", "Telefon", app.Ayar("firma_telefon") ?? "");
            foreach (var (ad, a) in app.Tanim.Ayarlar)
                if (!ad.StartsWith("firma_", StringComparison.Ordinal))
                    Ekle(program, ad, a.Etiket.Length > 0 ? a.Etiket : ad, Cevir.Metin(app.SektorAyar(ad, null)), a.Secenekler);
            var kaydet = Ui.Buton("Kaydet", "ana", "onay", () =>
            {
                if (KayitIslemleri.Dene(app, () => { foreach (var (a, oku) in okuyucular) app.AyarYaz(a, oku()); }))
                    app.Bildir("basari", "Ayarlar kaydedildi.");
            });
            var p = Ui.Dikey(16, Cizim.BaslikSatiri("Ayarlar", null, new UIElement[] { kaydet }), Ui.Kart(Cizim.Izgara(ofis)));
            if (program.Count > 0) p.Children.Add(Ui.Kart(Cizim.Izgara(program), "Program ayarları"));
            return p;
        });
    }

    /// <summary>The users and a form that adds one with KullaniciOlustur.</summary>
    internal static void Kullanicilar()
    {
        if (Kabuk.App is not { } app) return;
        Goster("sistem_kullanici", Kullanicilar, () =>
        {
            if (!app.Kimlik.Yonetici) return Cizim.Hatali("Kullanıcıları yalnızca yönetici yönetebilir.");
            var liste = app.Db.Satirlar("SELECT `ad_soyad`, `eposta`, `rol`, `telefon` FROM `sistem_kullanici` ORDER BY `id`");
            var tablo = Ui.Tablo(new TabloSutunu[] { "Ad soyad", "E-posta", "Rol", "Telefon" },
                liste.Select(r => new object?[] { r.Metin("ad_soyad"), r.Metin("eposta"), RolAdi(r.Metin("rol")), r.Metin("telefon") }).ToList(),
                bosMetni: "Kullanıcı yok.");
            var ad = new TextBox { Width = 320 };
            var eposta = new TextBox { Width = 320 };
            var sifre = new PasswordBox { Width = 320 };
            var telefon = new TextBox { Width = 320 };
            var rol = new ComboBox { Width = 320 };
            foreach (var (kod, etiket) in Roller) rol.Items.Add(new ComboBoxItem { Content = etiket, Tag = kod });
            rol.SelectedIndex = 1;
            var ekle = Ui.Buton("Kullanıcı ekle", "ana", "ekle", () =>
            {
                var r = (rol.SelectedItem as ComboBoxItem)?.Tag as string ?? "uzman";
                if (!KayitIslemleri.Dene(app, () => app.KullaniciOlustur(ad.Text, eposta.Text, sifre.Password, r,
                        telefon.Text.Trim() is { Length: > 0 } tel ? tel : null, null))) return;
                app.Bildir("basari", "Kullanıcı eklendi.");
                KayitIslemleri.Duyur("sistem_kullanici");
            });
            var form = Ui.Dikey(12, Cizim.Izgara(new (string, UIElement)[]
            {
                ("Ad soyad", ad), ("E-posta", eposta), ("Parola", sifre), ("Rol", rol), ("Telefon", telefon),
            }), ekle);
            return Ui.Dikey(16, Cizim.BaslikSatiri("Kullanıcılar", liste.Count + " kullanıcı", Array.Empty<UIElement>()),
                Ui.Kart(tablo), Ui.Kart(form, "Yeni kullanıcı"));
        });
    }
}

/// <summary>Plain elements of the shell's own chrome, coloured with the theme's brushes.</summary>
internal static class Cizim
{
    internal static TextBlock Yazi(string metin, double boyut = 13, bool soluk = false, bool kalin = false, Thickness? kenar = null)
    {
        var t = new TextBlock { Text = metin, FontSize = boyut, TextWrapping = TextWrapping.Wrap, Margin = kenar ?? new Thickness(0) };
        if (kalin) t.FontWeight = FontWeights.SemiBold;
        t.SetResourceReference(TextBlock.ForegroundProperty, soluk ? "MutedBrush" : "TextBrush");
        return t;
    }

    /// <summary>A toolkit button; in the menu it fills the row, left-aligned, in the text colour.</summary>
    internal static Button Dugme(string metin, Action tikla, string sinif = "ikincil", bool menude = false)
    {
        var b = Ui.Buton(metin, menude ? "hayalet" : sinif, null, tikla);
        if (menude)
        {
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.Padding = new Thickness(12, 7, 12, 7);
            b.Margin = new Thickness(0, 1, 0, 1);
            b.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        }
        return b;
    }

    internal static UIElement Hatali(string mesaj)
    {
        var t = new TextBlock { Text = mesaj, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        var b = new Border { Child = t, Padding = new Thickness(12, 8, 12, 8), BorderThickness = new Thickness(4, 0, 0, 0) };
        b.SetResourceReference(Border.BorderBrushProperty, "DangerBrush");
        b.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        return b;
    }

    /// <summary>A view's title line: title and subtitle on the left, action buttons on the right.</summary>
    internal static UIElement BaslikSatiri(string baslik, string? alt, IEnumerable<UIElement> aksiyonlar)
    {
        var satir = new DockPanel();
        var sag = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var a in aksiyonlar)
        {
            if (a is FrameworkElement fe) fe.Margin = new Thickness(8, 0, 0, 4);
            sag.Children.Add(a);
        }
        DockPanel.SetDock(sag, Dock.Right);
        satir.Children.Add(sag);
        var sol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        sol.Children.Add(Yazi(baslik, 22, kalin: true));
        if (!string.IsNullOrEmpty(alt)) sol.Children.Add(Yazi(alt, 13, soluk: true));
        satir.Children.Add(sol);
        return satir;
    }

    /// <summary>Label / input rows.</summary>
    internal static Grid Izgara(IEnumerable<(string Etiket, UIElement Girdi)> satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 200 });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var (etiket, girdi) in satirlar)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Yazi(etiket, 13, kenar: new Thickness(0, 4, 16, 8));
            Grid.SetRow(e, g.RowDefinitions.Count - 1);
            g.Children.Add(e);
            if (girdi is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(girdi, g.RowDefinitions.Count - 1);
            Grid.SetColumn(girdi, 1);
            g.Children.Add(girdi);
        }
        return g;
    }
}
