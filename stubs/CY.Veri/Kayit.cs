// Stand-in for the CY platform (CY.Veri): records, query conditions, save options and errors.
using System.Collections;

namespace CY.Veri;

/// <summary>One row: field name → value (long, double, string or null).</summary>
public class Kayit
{
    readonly Dictionary<string, object?> degerler = new(StringComparer.Ordinal);

    public object? this[string alan]
    {
        get => degerler.TryGetValue(alan, out var v) ? v : null;
        set => degerler[alan] = value;
    }

    /// <summary>The row's `id`; 0 before the first save.</summary>
    public long Id => Tam("id");

    public IEnumerable<string> Alanlar => degerler.Keys;

    public bool ContainsKey(string alan) => degerler.ContainsKey(alan);
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Cevir.MetinVeyaNull(this[alan]);
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public bool Bool(string alan) => Cevir.Tam(this[alan]) != 0 || Metin(alan).Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies every value of <paramref name="diger"/> over this record.</summary>
    public Kayit Birlestir(Kayit? diger)
    {
        if (diger != null)
            foreach (var (a, v) in diger.degerler) degerler[a] = v;
        return this;
    }

    public Kayit Kopya() => new Kayit().Birlestir(this);
}

/// <summary>
/// A WHERE clause built from "field" or "field op" keys (op: =, !=, &lt;, &lt;=, &gt;, &gt;=); an array
/// value means IN, null means IS NULL. <see cref="Add"/> appends a raw SQL clause.
/// </summary>
public class Kosul
{
    readonly List<(string Sql, object?[] P)> parcalar = new();

    public object? this[string anahtar]
    {
        set
        {
            var bolum = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var alan = "`" + bolum[0] + "`";
            var op = bolum.Length > 1 ? bolum[1].Trim() : "=";
            if (value is IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().ToArray();
                parcalar.Add(ogeler.Length == 0 ? ("0", Array.Empty<object?>())
                    : ($"{alan} {(op == "!=" ? "NOT IN" : "IN")} ({string.Join(", ", ogeler.Select(_ => "?"))})", ogeler));
            }
            else if (value is null or DBNull)
                parcalar.Add(($"{alan} IS {(op == "!=" ? "NOT " : "")}NULL", Array.Empty<object?>()));
            else
                parcalar.Add(($"{alan} {op} ?", new[] { value }));
        }
    }

    public void Add(string hamSql) => parcalar.Add((hamSql, Array.Empty<object?>()));

    public static Kosul operator +(Kosul a, Kosul? b)
    {
        var k = new Kosul();
        k.parcalar.AddRange(a.parcalar);
        if (b != null) k.parcalar.AddRange(b.parcalar);
        return k;
    }

    /// <summary>The clause joined with AND ("1 = 1" when empty) and its parameters in order.</summary>
    public (string Sql, object?[] P) Sql() => parcalar.Count == 0 ? ("1 = 1", Array.Empty<object?>())
        : (string.Join(" AND ", parcalar.Select(p => "(" + p.Sql + ")")), parcalar.SelectMany(p => p.P).ToArray());
}

public class KaydetSecenek
{
    /// <summary>No success notice through <see cref="Uygulama.Bildir"/>.</summary>
    public bool Sessiz { get; set; }
    /// <summary>Write an audit row.</summary>
    public bool Denetim { get; set; } = true;

    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}

/// <summary>A business rule refused the operation; the message is for the user.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Required fields are missing: field → message.</summary>
public class DogrulamaHatasi : Hata
{
    public IReadOnlyDictionary<string, string> Hatalar { get; }

    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values)) => Hatalar = hatalar;
}
