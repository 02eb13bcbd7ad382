// Stand-in for the CY platform (CY.Arayuz shell): the record form (one input per schema field, the
// child-row editor) and the first-start and sign-in windows.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>One form input: its field, control and a reader that returns the value to save (null when empty).</summary>
internal sealed record Girdi(string Ad, string Tip, FrameworkElement Kontrol, Func<object?> Oku, bool Genis = false)
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Width of an input in a child row.</summary>
    internal static double DarGenislik(Alan a) => a.Tip switch
    {
        "bayrak" => 50, "tam" or "ondalik" or "para" => 90, "tarih" => 130, "secim" or "ref" => 190, _ => 150,
    };

    /// <summary>The input for field <paramref name="ad"/> by its type; <paramref name="dar"/> for a child row.</summary>
    internal static Girdi Yap(Uygulama app, string ad, Alan a, object? deger, bool dar, Dictionary<string, List<(object Deger, string Etiket)>> onbellek)
    {
        var etiket = a.Etiket.Length > 0 ? a.Etiket : ad;
        switch (a.Tip)
        {
            case "bayrak":
            {
                var c = new CheckBox { IsChecked = Cevir.Tam(deger) != 0, Content = dar ? null : etiket, VerticalAlignment = VerticalAlignment.Center };
                return new(ad, a.Tip, c, () => c.IsChecked == true ? 1L : 0L);
            }
            case "tarih":
            {
                var d = new DatePicker { SelectedDate = Cevir.Tarih(deger)?.Date };
                return new(ad, a.Tip, d, () => d.SelectedDate is { } s ? s.ToString("yyyy-MM-dd", Inv)
                    : string.IsNullOrWhiteSpace(d.Text) ? null
                    : Cevir.Tarih(d.Text.Trim())?.ToString("yyyy-MM-dd", Inv) ?? throw new Hata($"{etiket}: tarih okunamadı (gg.aa.yyyy)."));
            }
            case "zaman":
            {
                var t = new TextBox { Text = Cevir.Tarih(deger)?.ToString("yyyy-MM-dd HH:mm", Inv) ?? Cevir.Metin(deger), ToolTip = "yyyy-aa-gg ss:dd" };
                return new(ad, a.Tip, t, () => t.Text.Trim() is not { Length: > 0 } s ? null
                    : Cevir.Tarih(s)?.ToString("yyyy-MM-dd HH:mm:ss", Inv) ?? throw new Hata($"{etiket}: tarih ve saati yyyy-aa-gg ss:dd biçiminde yazın."));
            }
            case "saat":
            {
                var t = new TextBox { Text = Cevir.Metin(deger), ToolTip = "ss:dd" };
                return new(ad, a.Tip, t, () => t.Text.Trim() is not { Length: > 0 } s ? null
                    : DateTime.TryParseExact(s.Replace('.', ':'), new[] { "H:mm", "HH:mm" }, Inv, DateTimeStyles.None, out var z) ? z.ToString("HH:mm", Inv)
                    : throw new Hata($"{etiket}: saati ss:dd biçiminde yazın (ör. 09:00)."));
            }
            case "tam" or "ondalik" or "para":
            {
                // Integers and money are written and read in Turkish notation ("9.000" is nine thousand).
                var t = new TextBox { Text = a.Tip != "ondalik" && !deger.Bos() ? Cevir.Ondalik(deger).ToString("0.##", Tr.Kultur) : Cevir.Metin(deger) };
                return new(ad, a.Tip, t, () =>
                {
                    var s = t.Text.Trim();
                    if (s.Length == 0) return null;
                    var sayi = a.Tip == "ondalik" ? (Cevir.SayisalMi(s) ? Cevir.Ondalik(s) : (decimal?)null) : Binlikli(s);
                    if (sayi is not { } x) throw new Hata($"{etiket}: bir sayı yazın.");
                    return a.Tip == "tam" ? Cevir.Tam(x) : x;
                });
            }
            case "secim":
            {
                var secenekler = a.Secenekler.Select(s => ((object)s.Key, s.Value)).ToList();
                var c = Secim(secenekler, deger.Bos() ? null : Cevir.Metin(deger));
                return new(ad, a.Tip, c, () => (c.SelectedItem as ComboBoxItem)?.Tag);
            }
            case "ref" when a.Ref == "sistem_kullanici" || (a.Ref != null && app.Tanim.Tablolar.ContainsKey(a.Ref)):
            {
                var tablo = a.Ref!;
                if (!onbellek.TryGetValue(tablo, out var secenekler)) onbellek[tablo] = secenekler = KayitSecenekleri(app, tablo);
                var sayi = Cevir.Tam(deger);
                long? secili = sayi > 0 ? sayi : null;
                var liste = secenekler;
                // A value outside the user's access condition keeps its own entry, so saving does not drop it.
                if (secili is long sid && !secenekler.Any(s => s.Deger is long l && l == sid))
                    liste = secenekler.Append(((object)sid, app.GorunumAdi(tablo, sid))).ToList();
                var c = Secim(liste, secili);
                return new(ad, a.Tip, c, () => (c.SelectedItem as ComboBoxItem)?.Tag);
            }
            case "coklu":
            {
                var secili = Cevir.Metin(deger).Split(',').Select(x => x.Trim(' ', '[', ']', '"')).Where(x => x.Length > 0).ToList();
                var p = new WrapPanel();
                foreach (var (kod, ad2) in a.Secenekler.Concat(secili.Where(x => !a.Secenekler.ContainsKey(x)).Select(x => new KeyValuePair<string, string>(x, x))))
                    p.Children.Add(new CheckBox { Content = ad2, Tag = kod, IsChecked = secili.Contains(kod), Margin = new Thickness(0, 3, 14, 3) });
                return new(ad, a.Tip, p, () => string.Join(",", p.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag))
                    is { Length: > 0 } s ? s : null, !dar);
            }
            case "uzun_metin" or "sifreli":
            {
                var t = new TextBox { Text = Cevir.Metin(deger), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = dar ? 0 : 70,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 240 };
                return new(ad, a.Tip, t, () => string.IsNullOrWhiteSpace(t.Text) ? null : t.Text.TrimEnd(), !dar);
            }
            default:
            {
                var t = new TextBox { Text = Cevir.Metin(deger) };
                return new(ad, a.Tip, t, () => t.Text.Trim() is { Length: > 0 } s ? s : null);
            }
        }
    }

    /// <summary>A number in Turkish notation: "." groups thousands, "," is the decimal comma; null when unreadable.</summary>
    internal static decimal? Binlikli(string s) => decimal.TryParse(s, NumberStyles.Number, Tr.Kultur, out var x) ? x : null;

    /// <summary>The records of a referenced table inside the sector's list condition, named like GorunumAdi (the naming field, else "#id").</summary>
    static List<(object Deger, string Etiket)> KayitSecenekleri(Uygulama app, string tablo)
    {
        if (tablo == "sistem_kullanici")
            return app.Db.Satirlar("SELECT `id`, `ad_soyad` FROM `sistem_kullanici` ORDER BY `ad_soyad`")
                .Select(r => ((object)r.Id, r.Metin("ad_soyad"))).ToList();
        var g = app.Tanim.Tablo(tablo).Gorunum;
        return app.Listele(tablo, app.Motor.ListeKosulu(tablo))
            .Select(r => ((object)r.Id, g != null && !r[g].Bos() ? r.Metin(g) : "#" + r.Id))
            .OrderBy(s => s.Item2, StringComparer.Create(new CultureInfo("tr-TR"), true)).ToList();
    }

    /// <summary>A ComboBox with an empty first entry; Tag holds the stored value.</summary>
    internal static ComboBox Secim(IEnumerable<(object Deger, string Etiket)> secenekler, object? secili)
    {
        var c = new ComboBox();
        c.Items.Add(new ComboBoxItem { Content = "—", Tag = null });
        var liste = secenekler.ToList();
        if (secili is string s && !liste.Any(x => Equals(x.Deger, s))) liste.Add((s, s));
        foreach (var (d, e) in liste)
        {
            var oge = new ComboBoxItem { Content = e, Tag = d };
            c.Items.Add(oge);
            if (secili != null && Equals(d, secili)) c.SelectedItem = oge;
        }
        if (c.SelectedItem == null) c.SelectedIndex = 0;
        return c;
    }
}

/// <summary>The new-record and edit forms (dialog windows).</summary>
internal static class KayitFormu
{
    /// <summary>A new record: column defaults, Varsayilan hooks, then <paramref name="varsayilanlar"/>; the new id or null.</summary>
    internal static long? Yeni(Uygulama app, string v, object? varsayilanlar)
    {
        var t = app.Tanim.Tablo(v);
        if (!app.Kimlik.Izin(v, "yaz")) throw new Hata($"{t.Tekil} ekleme yetkiniz yok.");
        var k = new Kayit();
        foreach (var (ad, a) in t.Alanlar)
            if (a.Varsayilan is { } j) k[ad] = JsonDegeri(j);
        foreach (var (alan, f) in app.Davranis.Varsayilanlar.GetValueOrDefault(v) ?? new()) k[alan] = f(app);
        foreach (var (alan, deger) in Degerler(varsayilanlar)) k[alan] = deger;
        return Ac(app, v, t, k, null);
    }

    /// <summary>The stored record after its FormOnce hooks; true when saved.</summary>
    internal static bool Duzenle(Uygulama app, string v, long id)
    {
        var t = app.Tanim.Tablo(v);
        if (!app.Kimlik.Izin(v, "yaz") || !app.Motor.ErisimVar(v, id)) throw new Hata($"Bu {t.Tekil} kaydını düzenleme yetkiniz yok.");
        var k = app.Bul(v, id) ?? throw new Hata($"{t.Tekil} kaydı bulunamadı (#{id}).");
        foreach (var f in app.Davranis.FormOnceler.GetValueOrDefault(v) ?? new()) k = f(k, app, id);
        return Ac(app, v, t, k, id) != null;
    }

    static object? JsonDegeri(JsonElement j) => j.ValueKind switch
    {
        JsonValueKind.Number => j.TryGetInt64(out var l) ? l : j.GetDecimal(),
        JsonValueKind.String => j.GetString(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        _ => null,
    };

    /// <summary>Prefilled values: an anonymous object's properties, a dictionary or a Kayit.</summary>
    static IEnumerable<(string, object?)> Degerler(object? o) => o switch
    {
        null => Enumerable.Empty<(string, object?)>(),
        Kayit k => k.Alanlar.Select(a => (a, k[a])).ToList(),
        IEnumerable<KeyValuePair<string, object?>> d => d.Select(x => (x.Key, x.Value)),
        IEnumerable<KeyValuePair<string, string>> d => d.Select(x => (x.Key, (object?)x.Value)),
        _ => o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0)
            .Select(p => (p.Name, p.GetValue(o))),
    };

    /// <summary>Shows the form for <paramref name="k"/>; the saved id, or null when cancelled.</summary>
    static long? Ac(Uygulama app, string v, VarlikTanim t, Kayit k, long? id)
    {
        var onbellek = new Dictionary<string, List<(object Deger, string Etiket)>>();
        var sanallar = (app.Davranis.Sanallar.GetValueOrDefault(v) ?? new()).Select(s => s.Alan).ToHashSet();
        var girdiler = t.Alanlar.Where(a => a.Value.Formul == null && !Ekranlar.Gizli(a.Key) && !sanallar.Contains(a.Key))
            .Select(a => (Girdi: Girdi.Yap(app, a.Key, a.Value, k[a.Key], false, onbellek), Alan: a.Value)).ToList();
        var alanlar = new WrapPanel();
        foreach (var (g, a) in girdiler)
        {
            var hucre = new StackPanel { Width = g.Genis ? 676 : 330, Margin = new Thickness(0, 0, 16, 12) };
            if (g.Kontrol is CheckBox) g.Kontrol.Margin = new Thickness(0, 20, 0, 0);
            else hucre.Children.Add(Cizim.Yazi((a.Etiket.Length > 0 ? a.Etiket : g.Ad) + (a.Zorunlu ? " *" : ""), 12, soluk: true, kenar: new Thickness(0, 0, 0, 3)));
            hucre.Children.Add(g.Kontrol);
            alanlar.Children.Add(hucre);
        }
        var govde = new StackPanel { Margin = new Thickness(20) };
        govde.Children.Add(alanlar);

        Func<List<Kayit>>? kalemler = null;
        if (t.Alt is { } alt && app.Tanim.Tablolar.TryGetValue(alt.Tablo, out var at))
        {
            var (gorunum, oku) = KalemDuzenleyici(app, at, alt.Anahtar, id is > 0 ? app.Kalemler(v, id.Value) : new List<Kayit>(), onbellek);
            govde.Children.Add(Cizim.Yazi(at.Baslik.Length > 0 ? at.Baslik : alt.Tablo, 15, kalin: true, kenar: new Thickness(0, 8, 0, 8)));
            govde.Children.Add(gorunum);
            kalemler = oku;
        }

        var w = Formlar.Pencere((id == null ? "Yeni " : "Düzenle · ") + t.Tekil, kalemler != null ? 1180 : 760, Math.Min(880, SystemParameters.WorkArea.Height - 40));
        w.ResizeMode = ResizeMode.CanResize;
        if (Kabuk.Pencere is { IsVisible: true } sahip) { w.Owner = sahip; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        long? sonuc = null;
        var kaydet = Ui.Buton("Kaydet", "ana", "onay", () =>
        {
            if (KayitIslemleri.Dene(app, () =>
                {
                    var veri = k.Kopya();
                    foreach (var (g, _) in girdiler) veri[g.Ad] = g.Oku();
                    sonuc = app.Kaydet(v, veri, id, kalemler?.Invoke());
                }))
                w.DialogResult = true;
        });
        kaydet.IsDefault = true;
        var vazgec = Ui.Buton("Vazgeç", "hayalet", null, null);
        vazgec.IsCancel = true;
        vazgec.Margin = new Thickness(0, 0, 8, 0);
        w.Content = Formlar.Alttan(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = govde }, vazgec, kaydet);
        w.ShowDialog();
        return sonuc;
    }

    /// <summary>The child rows as an editable list (rows added and removed); the reader returns the rows to save.</summary>
    static (UIElement, Func<List<Kayit>>) KalemDuzenleyici(Uygulama app, VarlikTanim t, string anahtar, List<Kayit> mevcut,
        Dictionary<string, List<(object Deger, string Etiket)>> onbellek)
    {
        var alanlar = (t.Liste.Count > 0 ? t.Liste : t.Alanlar.Keys.ToList())
            .Where(a => a != anahtar && t.Alanlar.TryGetValue(a, out var al) && al.Formul == null && !Ekranlar.Gizli(a)).ToList();
        var satirlar = new List<(Kayit Asil, List<Girdi> Girdiler)>();
        var liste = new StackPanel();
        var baslik = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var a in alanlar)
            baslik.Children.Add(Cizim.Yazi(Ekranlar.Etiket(t, a), 12, soluk: true, kenar: new Thickness(0, 0, 6, 4)).Genislik(Girdi.DarGenislik(t.Alanlar[a])));
        liste.Children.Add(baslik);

        void Ekle(Kayit asil)
        {
            var girdiler = alanlar.Select(a => Girdi.Yap(app, a, t.Alanlar[a], asil[a], true, onbellek)).ToList();
            var satir = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            foreach (var g in girdiler)
            {
                g.Kontrol.Width = Girdi.DarGenislik(t.Alanlar[g.Ad]);
                g.Kontrol.Margin = new Thickness(0, 0, 6, 0);
                satir.Children.Add(g.Kontrol);
            }
            var oge = (asil, girdiler);
            satir.Children.Add(Cizim.Dugme("×", () => { satirlar.Remove(oge); liste.Children.Remove(satir); }));
            satirlar.Add(oge);
            liste.Children.Add(satir);
        }
        foreach (var k in mevcut) Ekle(k);

        var ekle = Ui.Buton("Satır ekle", "ikincil", "ekle", () => Ekle(new Kayit()));
        ekle.HorizontalAlignment = HorizontalAlignment.Left;
        ekle.Margin = new Thickness(0, 8, 0, 0);
        var gorunum = new StackPanel();
        gorunum.Children.Add(Ui.YatayKaydirici(liste));
        gorunum.Children.Add(ekle);

        List<Kayit> Oku()
        {
            var sonuc = new List<Kayit>();
            foreach (var (asil, girdiler) in satirlar)
            {
                // A row whose referenced record changed (another food) starts like a new row: the stored
                // values that came from the old record do not go with it.
                var r = girdiler.Any(g => g.Tip == "ref" && Cevir.Tam(g.Oku()) != Cevir.Tam(asil[g.Ad])) ? new Kayit() : asil.Kopya();
                foreach (var g in girdiler) r[g.Ad] = g.Oku();
                // A row left empty (flags aside) is not saved.
                if (girdiler.Any(g => g.Tip != "bayrak" && r[g.Ad] != null)) sonuc.Add(r);
            }
            return sonuc;
        }
        return (gorunum, Oku);
    }

    static T Genislik<T>(this T e, double genislik) where T : FrameworkElement
    {
        e.Width = genislik;
        return e;
    }
}

/// <summary>The first-start and sign-in windows.</summary>
internal static class Formlar
{
    internal static Window Pencere(string baslik, double genislik, double yukseklik)
    {
        var w = new Window
        {
            Title = baslik, Width = genislik, Height = yukseklik, ResizeMode = ResizeMode.CanMinimize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Language = XmlLanguage.GetLanguage("tr-TR"),
        };
        w.SetResourceReference(Control.BackgroundProperty, "CardBrush");
        w.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        return w;
    }

    /// <summary><paramref name="icerik"/> with a bottom bar of buttons on the right.</summary>
    internal static UIElement Alttan(UIElement icerik, params UIElement[] dugmeler)
    {
        var cubuk = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var d in dugmeler) cubuk.Children.Add(d);
        var alt = new Border { Padding = new Thickness(20, 12, 20, 12), BorderThickness = new Thickness(0, 1, 0, 0), Child = cubuk };
        alt.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var d2 = new DockPanel();
        DockPanel.SetDock(alt, Dock.Bottom);
        d2.Children.Add(alt);
        d2.Children.Add(icerik);
        return d2;
    }

    static StackPanel Etiketli(string etiket, Control girdi, string? ipucu = null)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        p.Children.Add(Cizim.Yazi(etiket, 12, soluk: true, kenar: new Thickness(0, 0, 0, 3)));
        girdi.Padding = new Thickness(6, 4, 6, 4);
        p.Children.Add(girdi);
        if (ipucu != null) p.Children.Add(Cizim.Yazi(ipucu, 11.5, soluk: true, kenar: new Thickness(0, 3, 0, 0)));
        return p;
    }

    /// <summary>
    /// First start: the office name and the administrator, or demo data behind a new administrator
    /// (the demo loader links a demo expert to it). Returns the administrator's e-mail, or null when closed.
    /// </summary>
    internal static string? IlkAcilis(ArayuzSektoru sektor, Uygulama app)
    {
        var w = Pencere(sektor.Marka.Ad + " · ilk kurulum", 580, 720);
        var firma = new TextBox();
        var ad = new TextBox();
        var eposta = new TextBox();
        var sifre = new PasswordBox();
        var p = new StackPanel { Margin = new Thickness(28, 24, 28, 16) };
        p.Children.Add(Cizim.Yazi("Hoş geldiniz", 22, kalin: true));
        p.Children.Add(Cizim.Yazi(sektor.Marka.Sektor, 13, soluk: true, kenar: new Thickness(0, 0, 0, 16)));
        p.Children.Add(Etiketli(sektor.FirmaEtiketi + " adı", firma, sektor.FirmaOrnegi));
        p.Children.Add(Cizim.Yazi("Yönetici hesabı", 15, kalin: true, kenar: new Thickness(0, 8, 0, 8)));
        p.Children.Add(Etiketli("Ad soyad", ad));
        p.Children.Add(Etiketli("E-posta", eposta));
        p.Children.Add(Etiketli("Parola", sifre));
        p.Children.Add(Cizim.Yazi("\"Demo verisiyle başla\" örnek danışanlar, randevular ve kullanıcılarla dolu bir ofis kurar ("
            + sektor.DemoFirmaAdi + "); yukarıdaki yönetici hesabı da oluşturulur. Demo kullanıcıları Demo1234 parolasıyla girer.", 12, soluk: true));

        string? sonuc = null;
        void Kur(bool demo)
        {
            if (!demo && firma.Text.Trim().Length == 0) { Kabuk.Uyar(sektor.FirmaEtiketi + " adını yazın."); return; }
            // One transaction: a failure leaves no half-made office behind.
            var tamam = KayitIslemleri.Dene(app, () => Kabuk.Bekle(() => app.Db.Islem(() =>
            {
                var id = app.KullaniciOlustur(ad.Text, eposta.Text, sifre.Password, "yonetici", null, null);
                if (demo)
                {
                    app.Kimlik.OturumAc(app.Bul("sistem_kullanici", id)!);
                    try { app.DemoYukle(); } finally { app.Kimlik.OturumKapat(); }
                }
                app.AyarYaz("firma_adi", demo ? sektor.DemoFirmaAdi : firma.Text.Trim());
            })));
            if (!tamam) return;
            if (demo)
                MessageBox.Show(w, "Demo verisi yüklendi. Demo kullanıcıları (parola Demo1234):\n\n" + string.Join("\n",
                    app.Db.Satirlar("SELECT `ad_soyad`, `eposta`, `rol` FROM `sistem_kullanici` WHERE `rol` != 'yonetici' ORDER BY `id`")
                        .Select(r => $"• {r.Metin("eposta")} · {r.Metin("ad_soyad")} ({Ekranlar.RolAdi(r.Metin("rol"))})")),
                    w.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            sonuc = eposta.Text.Trim();
            w.DialogResult = true;
        }
        var kur = Ui.Buton("Kur ve başla", "ana", "onay", () => Kur(false));
        kur.IsDefault = true;
        var demoDugme = Ui.Buton("Demo verisiyle başla", "ikincil", null, () => Kur(true));
        demoDugme.Margin = new Thickness(0, 0, 8, 0);
        w.Content = Alttan(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = p }, demoDugme, kur);
        w.Loaded += (_, _) => firma.Focus();
        w.ShowDialog();
        return sonuc;
    }

    /// <summary>Sign-in with the brand texts; the signed-in user row, or null when closed.</summary>
    internal static Kayit? Giris(ArayuzSektoru sektor, Uygulama app, string? oncekiEposta)
    {
        var marka = sektor.Marka;
        var w = Pencere(marka.Ad, 920, 580);

        var tanitim = new StackPanel { Margin = new Thickness(36, 40, 36, 24) };
        TextBlock Beyaz(string s, double boyut, bool kalin = false, double alt = 8) => new()
        {
            Text = s, FontSize = boyut, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
            FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal, Margin = new Thickness(0, 0, 0, alt),
        };
        tanitim.Children.Add(Beyaz(marka.Ad, 30, true, 6));
        tanitim.Children.Add(Beyaz(marka.Slogan, 14, false, 24));
        foreach (var madde in marka.GirisMaddeleri)
        {
            var satir = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var isaret = Beyaz("✓", 14, true, 0);
            isaret.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(isaret, Dock.Left);
            satir.Children.Add(isaret);
            satir.Children.Add(Beyaz(madde.Split('|', 2) is [_, var metin] ? metin : madde, 13, false, 0));
            tanitim.Children.Add(satir);
        }
        var surum = Beyaz(marka.Surum.Length > 0 ? "Sürüm " + marka.Surum : "", 11, false, 0);
        surum.Opacity = 0.8;
        var sol = new DockPanel { Width = 420 };
        DockPanel.SetDock(surum, Dock.Bottom);
        surum.Margin = new Thickness(36, 0, 36, 20);
        sol.Children.Add(surum);
        sol.Children.Add(tanitim);
        var solKutu = new Border { Child = sol };
        try { solKutu.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(marka.Renk)); }
        catch (Exception) { solKutu.SetResourceReference(Border.BackgroundProperty, "AccentBrush"); }

        var eposta = new TextBox { Text = oncekiEposta ?? "" };
        var sifre = new PasswordBox();
        var hata = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        Kayit? sonuc = null;
        var giris = Ui.Buton("Giriş yap", "ana", "onay", () =>
        {
            Kayit? k = null;
            try { k = app.SifreDogrula(eposta.Text, sifre.Password); } catch (Exception) { }
            if (k == null) { hata.Text = "E-posta ya da parola hatalı."; sifre.Clear(); sifre.Focus(); return; }
            sonuc = k;
            w.DialogResult = true;
        });
        giris.IsDefault = true;
        giris.HorizontalAlignment = HorizontalAlignment.Stretch;
        var form = new StackPanel { Margin = new Thickness(40, 0, 40, 0), VerticalAlignment = VerticalAlignment.Center };
        form.Children.Add(Cizim.Yazi(sektor.GirisBasligi, 18, kalin: true, kenar: new Thickness(0, 0, 0, 6)));
        form.Children.Add(Cizim.Yazi("Devam etmek için oturum açın.", 13, soluk: true, kenar: new Thickness(0, 0, 0, 20)));
        form.Children.Add(Etiketli("E-posta", eposta));
        form.Children.Add(Etiketli("Parola", sifre));
        form.Children.Add(hata);
        form.Children.Add(giris);

        var kok = new DockPanel();
        DockPanel.SetDock(solKutu, Dock.Left);
        kok.Children.Add(solKutu);
        kok.Children.Add(form);
        w.Content = kok;
        w.Loaded += (_, _) => { if (eposta.Text.Length > 0) sifre.Focus(); else eposta.Focus(); };
        w.ShowDialog();
        return sonuc;
    }
}
