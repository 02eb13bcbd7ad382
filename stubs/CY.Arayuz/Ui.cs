// Stand-in for the CY platform (CY.Arayuz): the WPF toolkit the sector's screens are built from. Plain WPF
// elements built in code (no XAML); their colours are the theme brushes Ui.TemaYukle puts in the application
// resources, looked up with SetResourceReference so a changed theme reaches every element.
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;
using MiniExcelLibs;

namespace CY.Arayuz;

public enum AlanGenisligi { Yarim, Tam }

public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>A table column. <see cref="Genis"/> is a grid length: "*", "1.4*", "Auto" or pixels ("120").</summary>
public sealed record TabloSutunu(string Baslik, bool Sagdan = false, string Genis = "*", double MinGenislik = 0, bool Sar = false)
{
    public static implicit operator TabloSutunu(string baslik) => new(baslik);
}

/// <summary>What a page returns: its content, title, subtitle and the buttons shown in its header.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null) { Icerik = icerik; Baslik = baslik; }
    public UIElement Icerik { get; }
    public string? Baslik { get; }
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}

public static class RenkAraclari
{
    // Palette names used by badges, stat cards and notices: (text or bar colour, light background).
    static readonly Dictionary<string, (Color Koyu, Color Acik)> Palet = new()
    {
        ["kirmizi"] = (Hex("#b91c1c"), Hex("#fee2e2")), ["yesil"] = (Hex("#15803d"), Hex("#dcfce7")),
        ["sari"] = (Hex("#a16207"), Hex("#fef9c3")), ["turuncu"] = (Hex("#c2410c"), Hex("#ffedd5")),
        ["mor"] = (Hex("#7e22ce"), Hex("#f3e8ff")), ["gri"] = (Hex("#4b5563"), Hex("#f3f4f6")),
        ["mavi"] = (Hex("#1d4ed8"), Hex("#dbeafe")), ["turkuaz"] = (Hex("#0f766e"), Hex("#ccfbf1")),
    };

    static Color Hex(string s) => (Color)ColorConverter.ConvertFromString(s);

    /// <summary>A palette name (kirmizi, yesil, …) or a colour text such as "#0f766e"; anything unreadable is grey.</summary>
    public static Color Coz(string renk)
    {
        if (Palet.TryGetValue(renk, out var p)) return p.Koyu;
        try { return ColorConverter.ConvertFromString(renk) is Color c ? c : Palet["gri"].Koyu; }
        catch (FormatException) { return Palet["gri"].Koyu; }
    }

    internal static SolidColorBrush Firca(string renk) => Dondur(new SolidColorBrush(Coz(renk)));

    /// <summary>The light background that goes with a colour.</summary>
    internal static SolidColorBrush AcikFirca(string renk) => Dondur(new SolidColorBrush(
        Palet.TryGetValue(renk, out var p) ? p.Acik : Color.FromArgb(0x30, Coz(renk).R, Coz(renk).G, Coz(renk).B)));

    static SolidColorBrush Dondur(SolidColorBrush b) { b.Freeze(); return b; }
}

public static class Ileti
{
    /// <summary>Opens a web, WhatsApp or mail link with the system's default program.</summary>
    public static void Baglanti(string adres)
    {
        try { Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception e)
        {
            MessageBox.Show("Bağlantı açılamadı: " + adres + "\n" + e.Message, "Bağlantı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

public static class DisaAktar
{
    /// <summary>Asks where to save, writes the header row and the rows to an .xlsx file, and reports the path through Bildir.</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            Title = baslik, FileName = dosyaAdi + ".xlsx", DefaultExt = ".xlsx", AddExtension = true,
            Filter = "Excel çalışma kitabı (*.xlsx)|*.xlsx", OverwritePrompt = true,
        };
        if (d.ShowDialog() != true) return;
        // Column keys are positions, and the header row is written as the first row, so headers may repeat.
        Dictionary<string, object?> Satir(IReadOnlyList<object?> s) =>
            Enumerable.Range(0, basliklar.Count).ToDictionary(i => "c" + i, i => i < s.Count && s[i] is not DBNull ? s[i] : null);
        var tablo = new List<Dictionary<string, object?>> { Satir(basliklar) };
        tablo.AddRange(satirlar.Select(Satir));
        // Sheet names are at most 31 characters and cannot hold []:*?/\
        var sayfa = new string(baslik.Where(c => !"[]:*?/\\".Contains(c)).Take(31).ToArray());
        try
        {
            MiniExcel.SaveAs(d.FileName, tablo, printHeader: false, sheetName: sayfa.Length > 0 ? sayfa : "Sayfa1", overwriteFile: true);
            app.Bildir("basari", baslik + " kaydedildi: " + d.FileName);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { app.Bildir("hata", "Dosya yazılamadı (" + d.FileName + "): " + e.Message); }
    }
}

public static class Ui
{
    // ── Theme ───────────────────────────────────────────────────────────────────

    /// <summary>Adds the theme brushes the toolkit and the sectors look up (CardBrush, TextBrush, …) to <paramref name="r"/>.</summary>
    public static void TemaYukle(ResourceDictionary r)
    {
        foreach (var (ad, renk) in new[]
        {
            ("CardBrush", "#ffffff"), ("CardAltBrush", "#f8fafc"), ("LineBrush", "#e5e7eb"), ("LineStrongBrush", "#cbd5e1"),
            ("TextBrush", "#1f2937"), ("MutedBrush", "#6b7280"), ("AccentBrush", "#0f766e"), ("AccentSoftBrush", "#e6f4f1"),
            ("OkBrush", "#16a34a"), ("WarnBrush", "#d97706"), ("DangerBrush", "#dc2626"),
        })
            r[ad] = RenkAraclari.Firca(renk);
    }

    static T Kaynak<T>(T e, DependencyProperty p, string anahtar) where T : FrameworkElement { e.SetResourceReference(p, anahtar); return e; }

    // Icons are short text glyphs; an unknown name has none.
    static readonly Dictionary<string, string> Simgeler = new()
    {
        ["takvim"] = "📅", ["kalkan"] = "⛨", ["yemek"] = "🍽", ["liste"] = "☰", ["ekle"] = "+", ["onay"] = "✓", ["tik"] = "✓",
        ["gonder"] = "➤", ["kopyala"] = "❐", ["belge"] = "🗎", ["duzenle"] = "✎", ["yazdir"] = "⎙", ["hesap"] = "∑", ["ara"] = "⌕",
        ["filtre"] = "▾", ["indir"] = "⤓", ["mesaj"] = "✉", ["kilit"] = "🔒", ["kullanici"] = "👤", ["kullanicilar"] = "👥",
        ["para"] = "₺", ["cuzdan"] = "👛", ["fis"] = "🧾", ["olcu"] = "⚖", ["uyari"] = "⚠", ["saat"] = "🕒", ["hedef"] = "◎",
        ["simsek"] = "⚡", ["spor"] = "💪", ["bugday"] = "🌾", ["damla"] = "💧", ["yuzde"] = "%", ["kalp"] = "♥",
        ["bilgi"] = "ℹ", ["hata"] = "⛔", ["basari"] = "✓",
    };

    internal static string? Simge(string? ad) => ad != null && Simgeler.TryGetValue(ad, out var s) ? s : null;

    // ── Layout ──────────────────────────────────────────────────────────────────

    /// <summary>A vertical stack with <paramref name="aralik"/> between its children, also those added later.</summary>
    public static StackPanel Dikey(double aralik, params UIElement[] ogeler) => Yigin(Orientation.Vertical, aralik, ogeler);

    /// <summary>A horizontal row with spacing; children are centred vertically unless they say otherwise.</summary>
    public static StackPanel Yatay(double aralik, params UIElement[] ogeler)
    {
        foreach (var o in ogeler)
            if (o is FrameworkElement f && f.VerticalAlignment == VerticalAlignment.Stretch) f.VerticalAlignment = VerticalAlignment.Center;
        return Yigin(Orientation.Horizontal, aralik, ogeler);
    }

    static AralikliYigin Yigin(Orientation yon, double aralik, UIElement[] ogeler)
    {
        var p = new AralikliYigin { Orientation = yon, Aralik = aralik };
        foreach (var o in ogeler) if (o != null) p.Children.Add(o);
        return p;
    }

    /// <summary>Items in <paramref name="sutun"/> equal columns, fewer when a column would get narrower than <paramref name="minGenislik"/>.</summary>
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun = 3, double aralik = 12, double minGenislik = 0) =>
        IzgaraPanel.Yap(ogeler, sutun, aralik, minGenislik, false);

    /// <summary>Like <see cref="Izgara"/>, but rows are balanced (4 items in at most 3 columns give 2 + 2, not 3 + 1).</summary>
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4) =>
        IzgaraPanel.Yap(ogeler, sutun, 12, 180, true);

    public static UIElement YatayKaydirici(UIElement icerik) => Kaydirici(icerik);

    /// <summary>A table that keeps at least <paramref name="minGenislik"/> and scrolls sideways in a narrower window.</summary>
    public static UIElement GenisTablo(UIElement tablo, double minGenislik)
    {
        if (tablo is FrameworkElement f) f.MinWidth = minGenislik;
        return Kaydirici(tablo);
    }

    static ScrollViewer Kaydirici(UIElement icerik)
    {
        var k = new ScrollViewer
        {
            Content = icerik, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // A ScrollViewer swallows the mouse wheel even when it cannot scroll vertically; hand it to the page.
        k.PreviewMouseWheel += (_, e) =>
        {
            if (e.Handled || VisualTreeHelper.GetParent(k) is not UIElement ust) return;
            e.Handled = true;
            ust.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = k });
        };
        return k;
    }

    /// <summary>A card: optional title with an element on its right, then the content.</summary>
    public static UIElement Kart(UIElement icerik, string? baslik = null, UIElement? sag = null)
    {
        var ic = new DockPanel();
        if (baslik != null || sag != null)
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            if (sag != null)
            {
                if (sag is FrameworkElement f) f.Margin = new Thickness(12, 0, 0, 0);
                DockPanel.SetDock(sag, Dock.Right);
                ust.Children.Add(sag);
            }
            var t = Yazi(baslik ?? string.Empty, boyut: 15, kalin: true);
            t.VerticalAlignment = VerticalAlignment.Center;
            ust.Children.Add(t);
            DockPanel.SetDock(ust, Dock.Top);
            ic.Children.Add(ust);
        }
        ic.Children.Add(icerik);
        return Cerceve(ic, new Thickness(16));
    }

    static Border Cerceve(UIElement icerik, Thickness dolgu)
    {
        var b = new Border { Child = icerik, Padding = dolgu, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) };
        Kaynak(b, Border.BackgroundProperty, "CardBrush");
        return Kaynak(b, Border.BorderBrushProperty, "LineBrush");
    }

    /// <summary>A titled section without a frame.</summary>
    public static UIElement Bolum(string baslik, UIElement icerik) => Dikey(8, Yazi(baslik, boyut: 15, kalin: true), icerik);

    // ── Text ────────────────────────────────────────────────────────────────────

    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool italik = false) =>
        Kaynak(new TextBlock
        {
            Text = metin, FontSize = boyut, TextWrapping = TextWrapping.Wrap,
            FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal, FontStyle = italik ? FontStyles.Italic : FontStyles.Normal,
        }, TextBlock.ForegroundProperty, soluk ? "MutedBrush" : "TextBrush");

    public static TextBlock Kalin(string metin) => Yazi(metin, kalin: true);

    /// <summary>A muted hint line.</summary>
    public static UIElement Ipucu(string metin) => Yazi(metin, true, 12);

    /// <summary>A small heading inside a section.</summary>
    public static UIElement UstBaslik(string metin)
    {
        var t = Yazi(metin, boyut: 13.5, kalin: true);
        t.Margin = new Thickness(0, 6, 0, 0);
        return t;
    }

    /// <summary>A value with a muted second line under it.</summary>
    public static UIElement IkiSatir(string ust, string alt) => new StackPanel { Children = { Yazi(ust), Yazi(alt, true, 11.5) } };

    /// <summary>A notice in the colours of its kind: bilgi, uyari, hata (or basari).</summary>
    public static Border Uyari(string metin, string variant = "uyari")
    {
        var renk = variant switch { "bilgi" => "mavi", "hata" => "kirmizi", "basari" => "yesil", _ => "turuncu" };
        var yazi = RenkAraclari.Firca(renk);
        var satir = new DockPanel();
        if (Simge(variant) is { } s)
        {
            var g = new TextBlock { Text = s, Foreground = yazi, FontSize = 14, Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(g, Dock.Left);
            satir.Children.Add(g);
        }
        satir.Children.Add(new TextBlock { Text = metin, Foreground = yazi, FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        return new Border
        {
            Child = satir, Background = RenkAraclari.AcikFirca(renk), BorderBrush = yazi, BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8),
        };
    }

    /// <summary>An empty state: a large icon, the message and an optional action, centred.</summary>
    public static UIElement Bos(string metin, string simge, UIElement? eylem = null)
    {
        var p = Dikey(8);
        p.HorizontalAlignment = HorizontalAlignment.Center;
        p.Margin = new Thickness(16, 24, 16, 24);
        if (Simge(simge) is { } s) p.Children.Add(new TextBlock { Text = s, FontSize = 28, Opacity = 0.5, HorizontalAlignment = HorizontalAlignment.Center });
        var t = Yazi(metin, true);
        t.TextAlignment = TextAlignment.Center;
        p.Children.Add(t);
        if (eylem != null)
        {
            if (eylem is FrameworkElement f) f.HorizontalAlignment = HorizontalAlignment.Center;
            p.Children.Add(eylem);
        }
        return p;
    }

    /// <summary>A stat card: icon in the colour's tint, title, value and an optional note; clickable when given an action.</summary>
    public static UIElement Istatistik(string baslik, string deger, string simge, string renk, string? alt = null, Action? tiklaninca = null)
    {
        var satir = new DockPanel();
        if (Simge(simge) is { } s)
        {
            var ikon = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(19), Background = RenkAraclari.AcikFirca(renk),
                Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = s, FontSize = 17, Foreground = RenkAraclari.Firca(renk), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            DockPanel.SetDock(ikon, Dock.Left);
            satir.Children.Add(ikon);
        }
        var metinler = new StackPanel { Children = { Yazi(baslik, true, 12), Yazi(deger, boyut: 20, kalin: true) } };
        if (!string.IsNullOrEmpty(alt)) metinler.Children.Add(Yazi(alt, true, 11.5));
        satir.Children.Add(metinler);
        var kart = Cerceve(satir, new Thickness(14, 12, 14, 12));
        if (tiklaninca != null)
        {
            kart.Cursor = Cursors.Hand;
            kart.MouseLeftButtonUp += (_, _) => tiklaninca();
        }
        return kart;
    }

    /// <summary>A small rounded label; <paramref name="dolu"/> fills it with the colour (white text) instead of its tint.</summary>
    public static Border Rozet(string metin, string renk, bool dolu = false) => new()
    {
        Background = dolu ? RenkAraclari.Firca(renk) : RenkAraclari.AcikFirca(renk),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = metin, FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = dolu ? Brushes.White : RenkAraclari.Firca(renk),
        },
    };

    /// <summary>The schema label of an option as a badge; common status words get a colour, others are grey.</summary>
    public static UIElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger)
    {
        var etiket = app.Goster(varlik, alan, deger);
        if (etiket.Length == 0) return Yazi("—", true);
        var renk = Cevir.Metin(deger) switch
        {
            "aktif" or "geldi" or "onaylandi" or "onayli" or "yayinlandi" or "kesildi" or "tamamlandi" or "normal" => "yesil",
            "gelmedi" or "kesilecek" or "suresi_doldu" => "kirmizi",
            "gec_iptal" or "ara_verdi" or "donduruldu" => "turuncu",
            "planlandi" or "taslak" or "on_gorusme" => "sari",
            "ertelendi" => "mor",
            _ => "gri",
        };
        return Rozet(etiket, renk);
    }

    // ── Actions ─────────────────────────────────────────────────────────────────

    /// <summary>A button of class ana, ikincil (default), hayalet, basari, tehlike or baglanti, with an optional icon and tooltip.</summary>
    public static Button Buton(string metin, string? sinif = null, string? simge = null, Action? basinca = null, string? ipucu = null)
    {
        var (zemin, kenar, yazi) = sinif switch
        {
            "ana" => ("AccentBrush", "AccentBrush", null),
            "basari" => ("OkBrush", "OkBrush", null),
            "tehlike" => ("DangerBrush", "DangerBrush", null),
            "hayalet" or "baglanti" => (null, null, "AccentBrush"),
            _ => ("CardBrush", "LineStrongBrush", (string?)"TextBrush"),
        };
        var b = new Button
        {
            Template = DugmeSablonu(), Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, Foreground = Brushes.White,
            BorderThickness = new Thickness(1), Padding = new Thickness(12, 5, 12, 5), MinHeight = 30, FontSize = 13, Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, ToolTip = ipucu,
        };
        if (zemin != null) b.SetResourceReference(Control.BackgroundProperty, zemin);
        if (kenar != null) b.SetResourceReference(Control.BorderBrushProperty, kenar);
        if (yazi != null) b.SetResourceReference(Control.ForegroundProperty, yazi);
        if (sinif == "baglanti") { b.Padding = new Thickness(0); b.MinHeight = 0; b.HorizontalContentAlignment = HorizontalAlignment.Left; }
        // The texts take the button's foreground and font size, so they set neither.
        var yazim = new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        b.Content = Simge(simge) is { } s
            ? new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = s, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center }, yazim } }
            : yazim;
        if (basinca != null) b.Click += (_, _) => basinca();
        return b;
    }

    /// <summary>A link-looking button.</summary>
    public static Button Baglanti(string metin, Action tiklaninca) => Buton(metin, "baglanti", basinca: tiklaninca);

    /// <summary>Tabs as a row of buttons; the selected one is filled.</summary>
    public static FrameworkElement Segment(params (string Etiket, bool Secili, Action Tikla)[] sekmeler)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (etiket, secili, tikla) in sekmeler)
        {
            var b = Buton(etiket, secili ? "ana" : "hayalet", basinca: tikla);
            if (!secili) b.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            b.Margin = new Thickness(2);
            p.Children.Add(b);
        }
        var k = Cerceve(p, new Thickness(2));
        k.HorizontalAlignment = HorizontalAlignment.Left;
        return k;
    }

    // A flat button: a rounded border in the button's colours; lighter under the mouse, faded when disabled.
    // One per thread, since a template belongs to the thread that made it.
    [ThreadStatic] static ControlTemplate? dugmeSablonu;

    static ControlTemplate DugmeSablonu()
    {
        if (dugmeSablonu != null) return dugmeSablonu;
        var kenar = new FrameworkElementFactory(typeof(Border));
        kenar.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        kenar.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kenar.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kenar.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        kenar.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        kenar.AppendChild(icerik);
        var t = new ControlTemplate(typeof(Button)) { VisualTree = kenar };
        t.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.85) } });
        t.Triggers.Add(new Trigger { Property = ButtonBase.IsPressedProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.7) } });
        t.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.45) } });
        t.Seal();
        return dugmeSablonu = t;
    }

    // ── Data ────────────────────────────────────────────────────────────────────

    /// <summary>
    /// A table: a header row, then one row per array; a cell that is an element is placed as is, anything else as
    /// text. <paramref name="satirRengi"/> may name a palette colour for a row's background, <paramref name="sikisik"/>
    /// makes the rows tighter, <paramref name="cizgili"/> stripes them, <paramref name="baslik"/> is a caption above.
    /// <paramref name="onAcilis"/> receives the index of a clicked row.
    /// </summary>
    public static UIElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, Func<int, string?>? satirRengi = null,
        Action<int>? onAcilis = null, string? bosMetni = null, bool sikisik = false, string? baslik = null, bool cizgili = false)
    {
        var sut = sutunlar.ToList();
        var g = new Grid();
        foreach (var s in sut) g.ColumnDefinitions.Add(new ColumnDefinition { Width = Uzunluk(s.Genis), MinWidth = s.MinGenislik });
        var dolgu = sikisik ? new Thickness(8, 4, 8, 4) : new Thickness(10, 7, 10, 7);
        var yayilim = Math.Max(1, sut.Count);

        // A row's background (with the line under it) lies under its cells across all columns.
        Border Zemin(int satir)
        {
            var z = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetRow(z, satir);
            Grid.SetColumnSpan(z, yayilim);
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.Children.Add(z);
            return z;
        }

        Kaynak(Kaynak(Zemin(0), Border.BackgroundProperty, "CardAltBrush"), Border.BorderBrushProperty, "LineStrongBrush");
        for (var c = 0; c < sut.Count; c++)
        {
            var t = YaziHucresi(sut[c].Baslik, sut[c], "MutedBrush");
            t.FontSize = 12;
            t.FontWeight = FontWeights.SemiBold;
            Hucre(t, 0, c, sut[c]);
        }

        var i = 0;
        foreach (var satir in satirlar)
        {
            var no = i++;
            var z = Kaynak(Zemin(no + 1), Border.BorderBrushProperty, "LineBrush");
            void Boya()
            {
                if (satirRengi?.Invoke(no) is { } r) z.Background = RenkAraclari.AcikFirca(r);
                else if (cizgili && no % 2 == 1) z.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
                else z.Background = null;
            }
            Boya();
            for (var c = 0; c < sut.Count; c++)
            {
                var deger = c < satir.Length ? satir[c] : null;
                var h = Hucre(deger as UIElement ?? YaziHucresi(Cevir.Metin(deger), sut[c], "TextBrush"), no + 1, c, sut[c]);
                if (onAcilis == null) continue;
                // Buttons and links in a cell handle their own clicks, so they never open the row.
                h.Background = Brushes.Transparent;
                h.Cursor = Cursors.Hand;
                h.MouseLeftButtonUp += (_, _) => onAcilis(no);
                h.MouseEnter += (_, _) => z.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
                h.MouseLeave += (_, _) => Boya();
            }
        }
        if (i == 0)
        {
            var bos = Yazi(bosMetni ?? "Kayıt yok.", true, italik: true);
            bos.Margin = new Thickness(10, 12, 10, 12);
            Grid.SetRow(bos, 1);
            Grid.SetColumnSpan(bos, yayilim);
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.Children.Add(bos);
        }
        return baslik == null ? g : Dikey(6, Yazi(baslik, kalin: true), g);

        Border Hucre(UIElement e, int satir, int sutun, TabloSutunu s)
        {
            if (e is FrameworkElement f)
            {
                if (s.Sagdan) f.HorizontalAlignment = HorizontalAlignment.Right;
                if (f.VerticalAlignment == VerticalAlignment.Stretch) f.VerticalAlignment = VerticalAlignment.Center;
            }
            var h = new Border { Child = e, Padding = dolgu };
            Grid.SetRow(h, satir);
            Grid.SetColumn(h, sutun);
            g.Children.Add(h);
            return h;
        }
    }

    static TextBlock YaziHucresi(string metin, TabloSutunu s, string firca) => Kaynak(new TextBlock
    {
        Text = metin, FontSize = 13,
        TextWrapping = s.Sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = s.Sar ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        TextAlignment = s.Sagdan ? TextAlignment.Right : TextAlignment.Left,
    }, TextBlock.ForegroundProperty, firca);

    static GridLength Uzunluk(string genis)
    {
        try { return (GridLength)new GridLengthConverter().ConvertFromInvariantString(genis)!; }
        catch (FormatException) { return new GridLength(1, GridUnitType.Star); }
    }

    /// <summary>Labels and values in rows; a value that is an element is placed as is.</summary>
    public static UIElement TanimListesi(params (string Etiket, object Deger)[] ogeler) => Tanimlar(ogeler, 1);

    /// <summary>Labels and values in <paramref name="sutun"/> label/value column pairs.</summary>
    public static UIElement TanimListesi(IEnumerable<KeyValuePair<string, object>> ogeler, int sutun) =>
        Tanimlar(ogeler.Select(kv => (kv.Key, kv.Value)).ToList(), Math.Max(1, sutun));

    static UIElement Tanimlar(IReadOnlyList<(string Etiket, object Deger)> ogeler, int sutun)
    {
        var g = new Grid();
        for (var c = 0; c < sutun; c++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MaxWidth = 260 });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (var i = 0; i < ogeler.Count; i++)
        {
            if (i % sutun == 0) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var etiket = Yazi(ogeler[i].Etiket, true, 12.5);
            var deger = ogeler[i].Deger as FrameworkElement ?? Yazi(Cevir.Metin(ogeler[i].Deger));
            etiket.Margin = new Thickness(0, 5, 16, 5);
            deger.Margin = new Thickness(0, 4, 16, 4);
            deger.VerticalAlignment = VerticalAlignment.Center;
            foreach (var (e, k) in new[] { (etiket, 0), (deger, 1) })
            {
                Grid.SetRow(e, i / sutun);
                Grid.SetColumn(e, i % sutun * 2 + k);
                g.Children.Add(e);
            }
        }
        return g;
    }

    /// <summary>Vertical bars with their values above and labels below, scaled to the largest value.</summary>
    /// <param name="bicim">"para" shows money; anything else (the callers pass "sayi") a plain number.</param>
    /// <param name="renk">A palette name or colour; null or "ana" is the accent colour.</param>
    public static UIElement CubukGrafik(IEnumerable<(string Etiket, double Deger)> seri, string bicim = "sayi", double yukseklik = 160, string? renk = null)
    {
        var liste = seri.ToList();
        var g = new Grid { Height = yukseklik };
        var enBuyuk = liste.Select(x => x.Deger).Where(double.IsFinite).DefaultIfEmpty(0).Max();
        var alan = Math.Max(10, yukseklik - 40); // room for the value above and the label below
        for (var i = 0; i < liste.Count; i++)
        {
            var (etiket, deger) = liste[i];
            var yazi = bicim == "para" ? Tr.ParaBicim(deger) : Tr.SayiKisa(deger, 1);
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var sutun = new DockPanel { Margin = new Thickness(3, 0, 3, 0), ToolTip = etiket + ": " + yazi };
            var alt = Yazi(etiket, true, 11);
            alt.TextWrapping = TextWrapping.NoWrap;
            alt.TextTrimming = TextTrimming.CharacterEllipsis;
            alt.TextAlignment = TextAlignment.Center;
            alt.Margin = new Thickness(0, 4, 0, 0);
            DockPanel.SetDock(alt, Dock.Bottom);
            var cubuk = new Border
            {
                Height = enBuyuk > 0 && deger > 0 ? Math.Max(2, deger / enBuyuk * alan) : 0, MaxWidth = 56,
                CornerRadius = new CornerRadius(4, 4, 0, 0),
            };
            if (renk is null or "ana") cubuk.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            else cubuk.Background = RenkAraclari.Firca(renk);
            DockPanel.SetDock(cubuk, Dock.Bottom);
            var ust = Yazi(yazi, true, 11);
            ust.TextAlignment = TextAlignment.Center;
            ust.TextWrapping = TextWrapping.NoWrap;
            ust.VerticalAlignment = VerticalAlignment.Bottom;
            sutun.Children.Add(alt);
            sutun.Children.Add(cubuk);
            sutun.Children.Add(ust);
            Grid.SetColumn(sutun, i);
            g.Children.Add(sutun);
        }
        return g;
    }

    // ── Fields ──────────────────────────────────────────────────────────────────

    /// <summary>A labelled drop-down; <paramref name="bosMetin"/> adds a first "none" item whose value is null.</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? bosMetin = null) =>
        new(etiket, secenekler, secili, bosMetin);

    /// <summary>A labelled text box; <paramref name="ipucu"/> is shown in the empty box, <paramref name="ornek"/> under it.</summary>
    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null, bool cokSatir = false, string? ornek = null) =>
        new(etiket, deger, ipucu, cokSatir, ornek);

    public static TarihAlani Tarih(string? etiket, DateTime? deger) => new(etiket, deger);

    /// <summary>A labelled number box with <paramref name="basamak"/> decimals and a unit, kept within min and max.</summary>
    public static SayiAlani Sayi(string etiket, decimal? deger, int basamak, string? birim, bool zorunlu, string? ipucu, string? ornek, decimal? min, decimal? max) =>
        new(etiket, deger, basamak, birim, zorunlu, ipucu, ornek, min, max);

    /// <summary>Fields two to a row (Yarim) or a whole row each (Tam).</summary>
    public static UIElement Form<T>(params (T Alan, AlanGenisligi Genislik)[] alanlar) where T : UIElement
    {
        var g = new Grid();
        foreach (var w in new[] { new GridLength(1, GridUnitType.Star), new GridLength(16), new GridLength(1, GridUnitType.Star) })
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        // sutun is the grid column of the next field: 0 or 2 (column 1 is the gap); past 2 a new row opens.
        int satir = -1, sutun = 4;
        foreach (var (alan, genislik) in alanlar)
        {
            if (genislik == AlanGenisligi.Tam || sutun > 2)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                (satir, sutun) = (satir + 1, 0);
            }
            if (alan is FrameworkElement f) f.Margin = new Thickness(0, satir > 0 ? 12 : 0, 0, 0);
            Grid.SetRow(alan, satir);
            Grid.SetColumn(alan, sutun);
            Grid.SetColumnSpan(alan, genislik == AlanGenisligi.Tam ? 3 : 1);
            sutun = genislik == AlanGenisligi.Tam ? 4 : sutun + 2;
            g.Children.Add(alan);
        }
        return g;
    }
}

/// <summary>A StackPanel that leaves a fixed space between its visible children, including those added later.</summary>
sealed class AralikliYigin : StackPanel
{
    public double Aralik { get; init; }

    bool Dikey => Orientation == Orientation.Vertical;

    protected override Size MeasureOverride(Size sinir)
    {
        var icin = Dikey ? new Size(sinir.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, sinir.Height);
        double boy = 0, en = 0;
        var n = 0;
        foreach (UIElement e in InternalChildren)
        {
            e.Measure(icin);
            if (e.Visibility == Visibility.Collapsed) continue;
            var d = e.DesiredSize;
            boy += (Dikey ? d.Height : d.Width) + (n++ > 0 ? Aralik : 0);
            en = Math.Max(en, Dikey ? d.Width : d.Height);
        }
        return Dikey ? new Size(en, boy) : new Size(boy, en);
    }

    protected override Size ArrangeOverride(Size alan)
    {
        double konum = 0;
        foreach (UIElement e in InternalChildren)
        {
            if (e.Visibility == Visibility.Collapsed) continue;
            var d = e.DesiredSize;
            e.Arrange(Dikey ? new Rect(0, konum, alan.Width, d.Height) : new Rect(konum, 0, d.Width, alan.Height));
            konum += (Dikey ? d.Height : d.Width) + Aralik;
        }
        return alan;
    }
}

/// <summary>Equal columns (at most <c>Sutun</c>, each at least <c>MinGenislik</c> wide) that fill the width; a row is as tall as its tallest item.</summary>
sealed class IzgaraPanel : Panel
{
    int sutun;
    double aralik, minGenislik;
    bool dengeli;

    public static IzgaraPanel Yap(IEnumerable<UIElement> ogeler, int sutun, double aralik, double minGenislik, bool dengeli)
    {
        var p = new IzgaraPanel { sutun = Math.Max(1, sutun), aralik = aralik, minGenislik = minGenislik, dengeli = dengeli };
        foreach (var o in ogeler) if (o != null) p.Children.Add(o);
        return p;
    }

    int Kolon(double en)
    {
        var k = sutun;
        if (minGenislik > 0 && !double.IsInfinity(en)) k = Math.Clamp((int)((en + aralik) / (minGenislik + aralik)), 1, sutun);
        var n = InternalChildren.Count;
        if (!dengeli || n == 0) return k;
        var satir = (n + k - 1) / k;
        return (n + satir - 1) / satir;
    }

    double[] Satirlar(int k)
    {
        var boy = new double[(InternalChildren.Count + k - 1) / k];
        for (var i = 0; i < InternalChildren.Count; i++) boy[i / k] = Math.Max(boy[i / k], InternalChildren[i].DesiredSize.Height);
        return boy;
    }

    protected override Size MeasureOverride(Size sinir)
    {
        var k = Kolon(sinir.Width);
        var genislik = double.IsInfinity(sinir.Width) ? double.PositiveInfinity : Math.Max(0, (sinir.Width - (k - 1) * aralik) / k);
        double enGenis = 0;
        foreach (UIElement e in InternalChildren) { e.Measure(new Size(genislik, double.PositiveInfinity)); enGenis = Math.Max(enGenis, e.DesiredSize.Width); }
        var satirlar = Satirlar(k);
        var boy = satirlar.Sum() + Math.Max(0, satirlar.Length - 1) * aralik;
        return new Size(double.IsInfinity(sinir.Width) ? k * enGenis + (k - 1) * aralik : sinir.Width, boy);
    }

    protected override Size ArrangeOverride(Size alan)
    {
        var k = Kolon(alan.Width);
        var genislik = Math.Max(0, (alan.Width - (k - 1) * aralik) / k);
        double y = 0;
        var satirlar = Satirlar(k);
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            if (i > 0 && i % k == 0) y += satirlar[i / k - 1] + aralik;
            InternalChildren[i].Arrange(new Rect(i % k * (genislik + aralik), y, genislik, satirlar[i / k]));
        }
        return alan;
    }
}
