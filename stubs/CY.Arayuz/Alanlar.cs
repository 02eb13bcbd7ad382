// Stand-in for the CY platform (CY.Arayuz): the labelled input fields Ui.Secim, Ui.Sayi, Ui.Metin and Ui.Tarih
// return. Each is a vertical panel: a label, the input, and an optional muted help line.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A labelled drop-down. <see cref="SeciliDeger"/> is the chosen option's value, null for the placeholder.</summary>
public class SecimAlani : StackPanel
{
    readonly ComboBox? kutu;
    readonly SecimOgesi? bos;

    /// <summary>Only the label; subclasses add their own input.</summary>
    protected SecimAlani(string? etiket) => AlanParca.Etiketle(this, etiket);

    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosMetin) : this(etiket)
    {
        var ogeler = secenekler.ToList();
        // The placeholder is an item of its own so the user can go back to "none".
        if (bosMetin != null) ogeler.Insert(0, bos = new SecimOgesi(string.Empty, bosMetin));
        kutu = new ComboBox { ItemsSource = ogeler, DisplayMemberPath = nameof(SecimOgesi.Etiket), MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center };
        TextSearch.SetTextPath(kutu, nameof(SecimOgesi.Etiket));
        // An unknown value selects the placeholder, or nothing, rather than silently picking another option.
        var i = secili == null ? -1 : ogeler.FindIndex(o => !ReferenceEquals(o, bos) && o.Deger == secili);
        kutu.SelectedIndex = i < 0 && bos != null ? 0 : i;
        kutu.SelectionChanged += (_, _) => DegistiBildir();
        Children.Add(kutu);
    }

    public virtual string? SeciliDeger => kutu?.SelectedItem is SecimOgesi o && !ReferenceEquals(o, bos) ? o.Deger : null;
    public event EventHandler? Degisti;
    protected void DegistiBildir() => Degisti?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A labelled number box with a unit. It is a <see cref="SecimAlani"/> so that Ui.Form can take it in the same
/// array as drop-downs; its <see cref="SecimAlani.SeciliDeger"/> is the number as invariant text.
/// </summary>
public sealed class SayiAlani : SecimAlani
{
    readonly TextBox kutu = AlanParca.Kutu();
    readonly int basamak;
    readonly decimal? min, max;

    internal SayiAlani(string etiket, decimal? deger, int basamak, string? birim, bool zorunlu, string? ipucu, string? ornek, decimal? min, decimal? max)
        : base(zorunlu ? etiket + " *" : etiket)
    {
        (this.basamak, this.min, this.max) = (Math.Max(basamak, 0), min, max);
        kutu.Text = Bicim(deger);
        kutu.TextChanged += (_, _) => DegistiBildir();
        // Leaving the box shows the value as it will be read (rounded and kept within the limits); text that is
        // not a number gets a red border.
        kutu.LostFocus += (_, _) =>
        {
            if (Deger is { } d) kutu.Text = Bicim(d);
            kutu.SetResourceReference(Control.BorderBrushProperty, kutu.Text.Trim().Length > 0 && Deger == null ? "DangerBrush" : "LineStrongBrush");
        };
        if (min != null || max != null) kutu.ToolTip = $"{Bicim(min)} – {Bicim(max)}";
        var satir = new DockPanel();
        if (!string.IsNullOrEmpty(birim))
        {
            var b = Ui.Yazi(birim, true);
            b.Margin = new Thickness(6, 0, 0, 0);
            b.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(b, Dock.Right);
            satir.Children.Add(b);
        }
        satir.Children.Add(AlanParca.Filigranli(kutu, ipucu));
        Children.Add(satir);
        AlanParca.Yardim(this, ornek);
    }

    /// <summary>
    /// The typed number (Turkish or invariant notation; an integer box reads "1.500" as thousands) rounded to the
    /// decimals and kept within min and max; null when empty or not a number.
    /// </summary>
    public decimal? Deger
    {
        get
        {
            var s = kutu.Text.Trim();
            if ((basamak == 0 ? Girdi.Binlikli(s) : Cevir.SayisalMi(s) ? Cevir.Ondalik(s) : (decimal?)null) is not { } sayi) return null;
            var d = Math.Round(sayi, basamak, MidpointRounding.AwayFromZero);
            if (min is { } a && d < a) d = a;
            if (max is { } b && d > b) d = b;
            return d;
        }
    }

    public override string? SeciliDeger => Deger?.ToString(CultureInfo.InvariantCulture);

    // No thousands separator, so the text reads back as the same number.
    string Bicim(decimal? d) => d?.ToString(basamak > 0 ? "0." + new string('#', basamak) : "0", Tr.Kultur) ?? string.Empty;
}

/// <summary>A labelled text box; <see cref="Deger"/> is the trimmed text, null when blank.</summary>
public sealed class MetinAlani : StackPanel
{
    readonly TextBox kutu = AlanParca.Kutu();

    internal MetinAlani(string? etiket, string? deger, string? ipucu, bool cokSatir, string? ornek)
    {
        AlanParca.Etiketle(this, etiket);
        kutu.Text = deger ?? string.Empty;
        if (cokSatir)
        {
            kutu.AcceptsReturn = true;
            kutu.TextWrapping = TextWrapping.Wrap;
            kutu.MinHeight = 72;
            kutu.VerticalContentAlignment = VerticalAlignment.Top;
            kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        Children.Add(AlanParca.Filigranli(kutu, ipucu));
        AlanParca.Yardim(this, ornek);
    }

    public string? Deger => string.IsNullOrWhiteSpace(kutu.Text) ? null : kutu.Text.Trim();
}

/// <summary>A labelled date picker; <see cref="Deger"/> is the chosen day or null.</summary>
public sealed class TarihAlani : StackPanel
{
    readonly DatePicker kutu;

    internal TarihAlani(string? etiket, DateTime? deger)
    {
        AlanParca.Etiketle(this, etiket);
        Children.Add(kutu = new DatePicker { SelectedDate = deger?.Date, SelectedDateFormat = DatePickerFormat.Short, MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center });
    }

    public DateTime? Deger => kutu.SelectedDate;
}

/// <summary>Pieces the fields share.</summary>
file static class AlanParca
{
    public static void Etiketle(Panel p, string? etiket)
    {
        if (string.IsNullOrEmpty(etiket)) return;
        var t = Ui.Yazi(etiket, true, 12);
        t.Margin = new Thickness(0, 0, 0, 4);
        p.Children.Add(t);
    }

    public static void Yardim(Panel p, string? metin)
    {
        if (string.IsNullOrEmpty(metin)) return;
        var t = Ui.Yazi(metin, true, 11.5, italik: true);
        t.Margin = new Thickness(0, 3, 0, 0);
        p.Children.Add(t);
    }

    public static TextBox Kutu()
    {
        var t = new TextBox { MinHeight = 30, Padding = new Thickness(6, 3, 6, 3), VerticalContentAlignment = VerticalAlignment.Center };
        t.SetResourceReference(Control.BorderBrushProperty, "LineStrongBrush");
        return t;
    }

    /// <summary>The box with its placeholder text laid over it while it is empty.</summary>
    public static UIElement Filigranli(TextBox kutu, string? ipucu)
    {
        if (string.IsNullOrEmpty(ipucu)) return kutu;
        var f = Ui.Yazi(ipucu, true, italik: true);
        f.IsHitTestVisible = false;
        f.TextWrapping = TextWrapping.NoWrap;
        f.TextTrimming = TextTrimming.CharacterEllipsis;
        f.Margin = new Thickness(9, kutu.AcceptsReturn ? 5 : 0, 9, 0);
        f.VerticalAlignment = kutu.AcceptsReturn ? VerticalAlignment.Top : VerticalAlignment.Center;
        void Guncelle() => f.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        kutu.TextChanged += (_, _) => Guncelle();
        Guncelle();
        return new Grid { Children = { kutu, f } };
    }
}
