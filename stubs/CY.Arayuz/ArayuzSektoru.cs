// Stand-in for the CY platform (CY.Arayuz): what a sector hands the shell. No WPF-typed members, so the
// test process can load these types.
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A sector: its brand, first-start texts, behaviours and screenshot scenarios.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public abstract string GirisBasligi { get; }
    public abstract string FirmaEtiketi { get; }
    public abstract string FirmaOrnegi { get; }
    public abstract string DemoFirmaAdi { get; }
    public abstract void Davranislar(Davranis d);
    public abstract IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app);
}

public sealed class Marka
{
    public string Ad { get; init; } = string.Empty;
    public string AsciiAd { get; init; } = string.Empty;
    public string UrunKodu { get; init; } = string.Empty;
    public string Sektor { get; init; } = string.Empty;
    public string Slogan { get; init; } = string.Empty;
    public string Renk { get; init; } = "#0f766e";
    public string Ikon { get; init; } = string.Empty;
    public string Surum { get; init; } = string.Empty;
    /// <summary>"icon|text" lines shown on the sign-in screen.</summary>
    public IReadOnlyList<string> GirisMaddeleri { get; init; } = Array.Empty<string>();
}

/// <summary>A screen for <c>--ekran</c>: file name, target ("s:&lt;page&gt;") and the page's parameters.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler);
