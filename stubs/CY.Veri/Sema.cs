// Stand-in for the CY platform (CY.Veri): the schema a sector ships as the embedded resource sema.json.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CY.Veri;

/// <summary>A sector's schema: tables, role matrix, settings, and titles of pages, reports, documents and widgets.</summary>
public sealed class Sema
{
    public string Ad { get; set; } = string.Empty;
    public Dictionary<string, VarlikTanim> Tablolar { get; set; } = new();
    /// <summary>role → table → "oku" or "yaz".</summary>
    public Dictionary<string, Dictionary<string, string>> Roller { get; set; } = new();
    public Dictionary<string, AyarTanim> Ayarlar { get; set; } = new();
    public Dictionary<string, SayfaTanim> Sayfalar { get; set; } = new();
    public Dictionary<string, string> Raporlar { get; set; } = new();
    public Dictionary<string, SayfaTanim> Belgeler { get; set; } = new();
    /// <summary>dashboard position → title.</summary>
    public Dictionary<string, string> Pano { get; set; } = new();

    static readonly JsonSerializerOptions Secenekler = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };

    /// <summary>Reads the resource named "sema.json" from the sector's assembly.</summary>
    public static Sema Yukle(Assembly sektor)
    {
        var ad = sektor.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("sema.json", StringComparison.OrdinalIgnoreCase))
                 ?? throw new Hata("Şema bulunamadı: " + sektor.GetName().Name + " sema.json taşımıyor.");
        using var s = sektor.GetManifestResourceStream(ad)!;
        return JsonSerializer.Deserialize<Sema>(s, Secenekler) ?? throw new Hata("Şema okunamadı.");
    }

    public VarlikTanim Tablo(string ad) =>
        Tablolar.TryGetValue(ad, out var t) ? t : throw new Hata("Tanımsız tablo: " + ad);
}

public sealed class VarlikTanim
{
    public string Baslik { get; set; } = string.Empty;
    public string Tekil { get; set; } = string.Empty;
    /// <summary>A definition table (experts, services, foods): the menu lists it under "Tanımlar".</summary>
    public bool Tanim { get; set; }
    /// <summary>The field that names a record.</summary>
    public string? Gorunum { get; set; }
    public NumaraTanim? Numara { get; set; }
    /// <summary>Fields a list shows.</summary>
    public List<string> Liste { get; set; } = new();
    public AltTanim? Alt { get; set; }
    public Dictionary<string, Alan> Alanlar { get; set; } = new();

    public Alan Alan(string ad) => Alanlar.TryGetValue(ad, out var a) ? a : throw new Hata("Tanımsız alan: " + ad);

    /// <summary>Fields stored as columns (transient and virtual ones left out).</summary>
    public IEnumerable<KeyValuePair<string, Alan>> Kolonlar => Alanlar.Where(a => !a.Value.Gecici);
}

public sealed class NumaraTanim
{
    public string Alan { get; set; } = "no";
    public string Onek { get; set; } = string.Empty;
}

public sealed class AltTanim
{
    public string Tablo { get; set; } = string.Empty;
    public string Anahtar { get; set; } = string.Empty;
}

/// <summary>
/// A field. Types: metin, uzun_metin, tam, ondalik, para, tarih, zaman, saat, bayrak, secim, coklu,
/// ref, sifreli.
/// </summary>
public sealed class Alan
{
    public string Tip { get; set; } = "metin";
    public string Etiket { get; set; } = string.Empty;
    [JsonPropertyName("secenekler")]
    public Dictionary<string, string>? SecenekSozlugu { get; set; }
    [JsonIgnore]
    public IReadOnlyDictionary<string, string> Secenekler => SecenekSozlugu ?? new Dictionary<string, string>();
    public string? Ref { get; set; }
    public bool Zorunlu { get; set; }
    /// <summary>An SQL expression over the same row, recomputed after every save.</summary>
    public string? Formul { get; set; }
    /// <summary>Prefilled on new-record forms; a number is also the column default (flags).</summary>
    public JsonElement? Varsayilan { get; set; }
    /// <summary>A form-only value that the save hooks read and no column keeps.</summary>
    public bool Gecici { get; set; }

    public string SqlTipi => Tip is "tam" or "ref" or "bayrak" ? "INTEGER" : Tip is "ondalik" or "para" ? "REAL" : "TEXT";

    /// <summary>Normalises a typed date (yyyy-MM-dd or dd.MM.yyyy) to yyyy-MM-dd; null when unreadable.</summary>
    public static string? TarihCoz(string? metin) =>
        Cevir.Tarih(metin) is { } t ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}

public sealed class AyarTanim
{
    public string Etiket { get; set; } = string.Empty;
    public JsonElement? Varsayilan { get; set; }
    /// <summary>The values the setting may take (code → label), if the schema lists them.</summary>
    public Dictionary<string, string>? Secenekler { get; set; }
}

public sealed class SayfaTanim
{
    public string Baslik { get; set; } = string.Empty;
    /// <summary>The table whose record view opens this page or prints this document.</summary>
    public string? Tablo { get; set; }
    /// <summary>A page is offered and drawn only to users who may read this table (default: <see cref="Tablo"/>).</summary>
    public string? Yetki { get; set; }

    [JsonIgnore]
    public string? YetkiTablosu => Yetki ?? Tablo;
}
