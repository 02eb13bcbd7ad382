// Stand-in for the CY platform (CY.Belge): the A4 HTML document writer and the call that renders a
// registered document for a record.
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace CY.Belge;

/// <summary>A signature line: its title, the signer's name and a note (e.g. "İmza:" or an approval stamp).</summary>
public sealed record Imza(string Baslik, string? Ad, string? Not);

/// <summary>
/// Writes one self-contained A4 HTML page. Texts given to lines, paragraphs, notes and definition
/// values are HTML-escaped, then <c>**x**</c> becomes bold and line breaks stay; titles, labels and
/// signatures are printed as given.
/// </summary>
public sealed class BelgeYazici
{
    readonly StringBuilder govde = new();
    readonly string baslik, firma, iletisim;

    /// <param name="iletisim">The office's address and phone, printed under its name when not empty.</param>
    public BelgeYazici(string baslik, string firma, string iletisim) => (this.baslik, this.firma, this.iletisim) = (baslik, firma, iletisim);

    /// <summary>
    /// Renders document <paramref name="belge"/> for record <paramref name="id"/> of the document's table:
    /// checks its BelgeKosulu (a refusal throws a <see cref="Hata"/>), runs its BelgeYaz callback and
    /// returns the page.
    /// </summary>
    public static string Olustur(Uygulama app, string belge, long id)
    {
        var t = app.Tanim.Belgeler.GetValueOrDefault(belge) ?? throw new Hata("Tanımsız belge: " + belge);
        var yaz = app.Davranis.Belgeler.GetValueOrDefault(belge) ?? throw new Hata(t.Baslik + " için yazıcı kayıtlı değil.");
        var kayit = app.Bul(t.Tablo ?? throw new Hata(t.Baslik + " için tablo tanımlı değil."), id)
                    ?? throw new Hata($"{t.Baslik} yazdırılamaz: kayıt bulunamadı (#{id}).");
        if (app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(kayit, app))
            throw new Hata($"{t.Baslik} yazdırılamaz: kayıt bu belgenin koşulunu sağlamıyor.");
        var iletisim = string.Join(" · ", new[] { app.Ayar("firma_adres"), app.Ayar("firma_telefon") }.Where(x => !Cevir.Bos(x)));
        var b = new BelgeYazici(t.Baslik, app.Ayar("firma_adi") is { Length: > 0 } f ? f : app.Tanim.Ad, iletisim);
        yaz(b, kayit, app);
        return b.Html;
    }

    /// <summary>The complete page (UTF-8).</summary>
    public string Html =>
        "<!DOCTYPE html>\n<html lang=\"tr\">\n<head>\n<meta charset=\"utf-8\">\n" +
        $"<title>{Kac(baslik)} · {Kac(firma)}</title>\n<style>\n{Stil}</style>\n</head>\n<body>\n" +
        $"<header><div class=\"firma\">{Kac(firma)}</div>" + (iletisim.Length > 0 ? $"<div class=\"iletisim\">{Kac(iletisim)}</div>" : "") +
        $"<h1>{Kac(baslik)}</h1></header>\n{govde}</body>\n</html>\n";

    const string Stil = """
        @page { size: A4; margin: 15mm; }
        * { box-sizing: border-box; }
        body { font: 10pt/1.45 "Segoe UI", Arial, sans-serif; color: #222; max-width: 180mm; margin: 0 auto; }
        header { border-bottom: 2px solid #333; padding-bottom: 3mm; margin-bottom: 5mm; }
        .firma { font-size: 9pt; color: #555; letter-spacing: .04em; text-transform: uppercase; }
        .iletisim { font-size: 8.5pt; color: #666; }
        h1 { font-size: 16pt; margin: 1mm 0 0; }
        .kutu { border: 1px solid #bbb; border-radius: 2mm; padding: 3mm 4mm; margin: 0 0 4mm; break-inside: avoid; }
        .kutu h2 { font-size: 11pt; margin: 0 0 2mm; }
        .iki { display: flex; gap: 4mm; }
        .iki > div { flex: 1; min-width: 0; }
        table { width: 100%; border-collapse: collapse; }
        th, td { text-align: left; vertical-align: top; padding: 1mm 2mm 1mm 0; border-bottom: 1px solid #eee; }
        th { width: 34%; font-weight: 600; color: #444; }
        p { margin: 0 0 2mm; }
        .not { font-size: 9pt; color: #444; border-left: 3px solid #999; padding-left: 3mm; margin: 4mm 0; }
        .imzalar { display: flex; gap: 10mm; margin-top: 10mm; break-inside: avoid; }
        .imza { flex: 1; }
        .imza .ad { font-weight: 600; min-height: 1.45em; }
        .imza .cizgi { border-bottom: 1px solid #333; height: 14mm; }
        .imza .imza-not { font-size: 9pt; color: #555; min-height: 1.3em; }
        @media print { body { max-width: none; } }

        """;

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        govde.Append("<div class=\"iki\"><div>\n");
        sol(this);
        govde.Append("</div><div>\n");
        sag(this);
        govde.Append("</div></div>\n");
    }

    public void Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        govde.Append($"<section class=\"kutu\"><h2>{Kac(baslik)}</h2>\n");
        icerik(this);
        govde.Append("</section>\n");
    }

    public void Kutu(string baslik, IEnumerable<string> satirlar) =>
        Kutu(baslik, b => { foreach (var s in satirlar) b.govde.Append($"<div>{Bicim(s)}</div>\n"); });

    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar) =>
        govde.Append("<table>\n").AppendJoin("", satirlar.Select(s => $"<tr><th>{Kac(s.Etiket)}</th><td>{Bicim(s.Deger)}</td></tr>\n"))
             .Append("</table>\n");

    public void Paragraf(string metin) => govde.Append($"<p>{Bicim(metin)}</p>\n");

    public void Not(string metin) => govde.Append($"<p class=\"not\">{Bicim(metin)}</p>\n");

    public void Imzalar(params Imza[] imzalar) =>
        govde.Append("<div class=\"imzalar\">\n").AppendJoin("", imzalar.Select(i =>
            $"<div class=\"imza\"><div>{Kac(i.Baslik)}</div><div class=\"ad\">{Kac(i.Ad)}</div>" +
            $"<div class=\"imza-not\">{Kac(i.Not)}</div><div class=\"cizgi\"></div></div>\n")).Append("</div>\n");

    /// <summary>HTML-escapes only &amp; &lt; &gt; " ' (Turkish letters stay as they are).</summary>
    static string Kac(string? s) => (s ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\"", "&quot;").Replace("'", "&#39;");

    // Escaped "\\" and "\*" (BelgeBicim.Kacis) are parked on private-use characters during the bold pass.
    static string Bicim(string? s) => Regex.Replace(Kac(s).Replace("\\\\", "\uE000").Replace("\\*", "\uE001"), @"\*\*(.+?)\*\*", "<b>$1</b>")
        .Replace("\r\n", "\n").Replace("\n", "<br>\n").Replace('\uE000', '\\').Replace('\uE001', '*');
}

public static class BelgeBicim
{
    /// <summary>Escapes the writer's markup (<c>*</c> and <c>\</c>) so a text prints as typed.</summary>
    public static string Kacis(string metin) => (metin ?? string.Empty).Replace("\\", "\\\\").Replace("*", "\\*");
}
