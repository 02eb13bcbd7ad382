// Stand-in for the CY platform (CY.Veri): value conversion, Turkish formats and the clock.
using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Converts stored values (long, double, string, null/DBNull) to the type a caller needs.</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Metin(object? v) => v switch
    {
        null or DBNull => string.Empty,
        string s => s,
        double d => d.ToString(Inv),
        decimal m => m.ToString(Inv),
        float f => f.ToString(Inv),
        bool b => b ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => v.ToString() ?? string.Empty,
    };

    public static string? MetinVeyaNull(object? v) => Bos(v) ? null : Metin(v);

    /// <summary>Null, DBNull or blank text.</summary>
    public static bool Bos(this object? v) => v is null or DBNull || (v is string s && s.Trim().Length == 0);

    public static bool NullVeyaBos(object? v) => Bos(v);

    public static bool SayisalMi(string? v) => Sayi(v) != null;

    public static long Tam(object? v) => v switch
    {
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        _ => (long)Math.Round(Sayi(v) ?? 0m, MidpointRounding.AwayFromZero),
    };

    public static decimal Ondalik(object? v) => Sayi(v) ?? 0m;

    public static double Double(object? v) => v is double d ? d : (double)(Sayi(v) ?? 0m);

    public static decimal DoubleOndalik(double v) => double.IsFinite(v) ? (decimal)v : 0m;

    static decimal? Sayi(object? v)
    {
        switch (v)
        {
            case null or DBNull: return null;
            case long l: return l;
            case int i: return i;
            case decimal m: return m;
            case double d: return double.IsFinite(d) ? (decimal)d : null;
            case float f: return (decimal)f;
            case bool b: return b ? 1 : 0;
        }
        var s = Metin(v).Trim();
        if (decimal.TryParse(s, NumberStyles.Float, Inv, out var x)) return x;
        // Turkish input: "1.234,5" or "12,5".
        return decimal.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, Tr.Kultur, out x) ? x : null;
    }

    static readonly string[] Bicimler =
        { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "dd.MM.yyyy", "dd.MM.yyyy HH:mm" };

    public static DateTime? Tarih(object? v)
    {
        if (v is DateTime t) return t;
        var s = Metin(v).Trim();
        return DateTime.TryParseExact(s, Bicimler, Inv, DateTimeStyles.None, out t) ? t : null;
    }
}

/// <summary>Turkish dates, numbers, money and phone numbers; dates are stored as yyyy-MM-dd text.</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");
    static readonly string[] Gunler = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };
    static readonly string[] Aylar = { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static string AyBasi() => new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).ToString("yyyy-MM-dd", Inv);
    public static string AySonu() => new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", Inv);

    /// <summary>Adds days, weeks, months or years; a value with a time keeps its time.</summary>
    public static string TarihEkle(object? tarih, int miktar, string birim = "day")
    {
        var t = Cevir.Tarih(tarih) ?? Saat.Bugun;
        var sonuc = SureEkle(t, miktar, birim);
        return Cevir.Metin(tarih).Trim().Length > 10
            ? sonuc.ToString("yyyy-MM-dd HH:mm:ss", Inv) : sonuc.ToString("yyyy-MM-dd", Inv);
    }

    public static DateTime SureEkle(DateTime t, int miktar, string birim) => birim switch
    {
        "week" => t.AddDays(7 * miktar),
        "month" => t.AddMonths(miktar),
        "year" => t.AddYears(miktar),
        "hour" => t.AddHours(miktar),
        "minute" => t.AddMinutes(miktar),
        _ => t.AddDays(miktar),
    };

    /// <summary>Whole days from a to b (b − a); 0 when either date is unreadable.</summary>
    public static int GunFarki(string a, string b) =>
        Cevir.Tarih(a) is { } x && Cevir.Tarih(b) is { } y ? (int)(y.Date - x.Date).TotalDays : 0;

    /// <summary>ISO weekday: Monday 1 … Sunday 7.</summary>
    public static int IsoGun(DateTime t) => t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek;

    public static string GunAdi(int isoGun) => isoGun is >= 1 and <= 7 ? Gunler[isoGun - 1] : string.Empty;

    public static string TarihBicim(object? t) => Cevir.Tarih(t) is { } d ? d.ToString("dd.MM.yyyy", Inv) : Cevir.Metin(t);
    public static string TarihSaatBicim(object? t) => Cevir.Tarih(t) is { } d ? d.ToString("dd.MM.yyyy HH:mm", Inv) : Cevir.Metin(t);

    /// <summary>"13 Aralık 2026 Pazar".</summary>
    public static string TarihUzun(string tarih) => Cevir.Tarih(tarih) is { } d
        ? $"{d.Day} {Aylar[d.Month - 1]} {d.Year} {GunAdi(IsoGun(d))}" : tarih;

    /// <summary>"1.234,50 ₺".</summary>
    public static string ParaBicim(object? x) => Cevir.Ondalik(x).ToString("N2", Kultur) + " ₺";

    public static string SayiBicim(object? x, int basamak) => Cevir.Ondalik(x).ToString("N" + basamak, Kultur);

    /// <summary>Up to <paramref name="basamak"/> decimals, without trailing zeros: 2,5 · 1.250.</summary>
    public static string SayiKisa(object? x, int basamak = 2) =>
        Math.Round(Cevir.Ondalik(x), basamak, MidpointRounding.AwayFromZero).ToString("#,0." + new string('#', Math.Max(basamak, 0)), Kultur);

    public static string TrKucuk(string s) => s.ToLower(Kultur);

    /// <summary>"0532 111 22 33" for a Turkish mobile or landline number; other numbers as typed.</summary>
    public static string TelefonBicim(string tel)
    {
        var r = Regex.Replace(tel ?? string.Empty, @"\D+", string.Empty);
        if (r.StartsWith("90") && r.Length == 12) r = "0" + r[2..];
        else if (r.Length == 10) r = "0" + r;
        return r.Length == 11 && r[0] == '0' ? $"{r[..4]} {r[4..7]} {r[7..9]} {r[9..]}" : tel ?? string.Empty;
    }

    /// <summary>"905321112233": the form wa.me and tel: links take.</summary>
    public static string TelefonUluslararasi(string tel)
    {
        var r = Regex.Replace(tel ?? string.Empty, @"\D+", string.Empty);
        return r.StartsWith('0') ? "90" + r[1..] : r.Length == 10 ? "90" + r : r;
    }
}

/// <summary>The clock the platform and the product read.</summary>
public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}
