// Stand-in for the CY platform (CY.Veri): SQL access on SQLite (Microsoft.Data.Sqlite).
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// Runs SQL as written (`?` placeholders bound in order) on one open connection. Values read back as
/// long, double, string or null. <see cref="Islem{T}"/> is one transaction; nested calls are savepoints.
/// </summary>
public sealed class Veritabani : IDisposable
{
    readonly SqliteConnection baglanti;
    int derinlik;

    public Veritabani(string dosya)
    {
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString());
        baglanti.Open();
        Sorgu("PRAGMA foreign_keys = OFF");
        Sorgu("PRAGMA journal_mode = WAL");
    }

    public void Dispose() => baglanti.Dispose();

    SqliteCommand Komut(string sql, object?[] p)
    {
        var k = baglanti.CreateCommand();
        var metin = new StringBuilder(sql.Length + 8);
        char? tirnak = null;
        int n = 0;
        // `?` becomes @p0, @p1 … outside quotes and backticks.
        foreach (var c in sql)
        {
            if (tirnak != null) { if (c == tirnak) tirnak = null; metin.Append(c); }
            else if (c is '\'' or '"' or '`') { tirnak = c; metin.Append(c); }
            else if (c == '?') metin.Append("@p").Append(n++);
            else metin.Append(c);
        }
        k.CommandText = metin.ToString();
        for (int i = 0; i < p.Length; i++) k.Parameters.AddWithValue("@p" + i, Baglanacak(p[i]));
        return k;
    }

    /// <summary>A value as SQLite stores it.</summary>
    static object Baglanacak(object? v) => v switch
    {
        null or DBNull => DBNull.Value,
        bool b => b ? 1L : 0L,
        int i => (long)i,
        decimal m => (double)m,
        float f => (double)f,
        DateTime t => Cevir.Metin(t),
        Enum e => e.ToString(),
        _ => v,
    };

    static object? Oku(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetValue(i);

    public object? Deger(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        var v = k.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = Oku(r, i);
            liste.Add(s);
        }
        return liste;
    }

    public IEnumerable<long> KolonTam(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var liste = new List<long>();
        while (r.Read()) liste.Add(Cevir.Tam(Oku(r, 0)));
        return liste;
    }

    /// <summary>Runs a statement; returns the rows it changed.</summary>
    public int Sorgu(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return k.ExecuteNonQuery();
    }

    /// <summary>Writes the given fields to row <paramref name="id"/> of <paramref name="tablo"/>, no hooks.</summary>
    public void Guncelle(string tablo, Kayit veri, long id)
    {
        var alanlar = veri.Alanlar.Where(a => a != "id").ToList();
        if (alanlar.Count == 0) return;
        Sorgu($"UPDATE `{tablo}` SET {string.Join(", ", alanlar.Select(a => $"`{a}` = ?"))} WHERE `id` = ?",
            alanlar.Select(a => veri[a]).Append(id).ToArray());
    }

    public long SonId() => DegerTam("SELECT last_insert_rowid()");

    /// <summary>One transaction; when one is already open, a savepoint inside it.</summary>
    public T Islem<T>(Func<T> islem)
    {
        var ad = "sp" + derinlik;
        Sorgu(derinlik == 0 ? "BEGIN IMMEDIATE" : $"SAVEPOINT {ad}");
        derinlik++;
        try
        {
            var sonuc = islem();
            derinlik--;
            Sorgu(derinlik == 0 ? "COMMIT" : $"RELEASE {ad}");
            return sonuc;
        }
        catch
        {
            derinlik--;
            if (derinlik == 0) Sorgu("ROLLBACK");
            else { Sorgu($"ROLLBACK TO {ad}"); Sorgu($"RELEASE {ad}"); }
            throw;
        }
    }

    public void Islem(Action islem) => Islem(() => { islem(); return 0; });
}
