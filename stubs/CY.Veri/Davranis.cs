// Stand-in for the CY platform (CY.Veri): the behaviours a sector registers, and the page context.
using System.Reflection;

namespace CY.Veri;

/// <summary>
/// What a sector registers: hooks of the save pipeline, computed fields, list filters, UI callbacks,
/// pages, reports, documents, start and demo loaders, and decision tests. UI callbacks return
/// <c>object</c>, so this assembly names no WPF type.
/// </summary>
public sealed class Davranis
{
    public Dictionary<string, List<Func<Kayit, Uygulama, object?>>> DetayEkler { get; } = new();
    public Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesap)>> Sanallar { get; } = new();
    public Dictionary<string, List<(string Alan, Func<Uygulama, object?> Deger)>> Varsayilanlar { get; } = new();
    public Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> KaydetOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new();
    public Dictionary<string, List<Func<Kayit, Uygulama, long?, Kayit>>> FormOnceler { get; } = new();
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public SortedDictionary<int, Func<Uygulama, object?>> Panolar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, Action<CY.Belge.BelgeYazici, Kayit, Uygulama>> Belgeler { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new();
    public List<Action<Uygulama>> Baslangiclar { get; } = new();
    public List<Action<Uygulama>> Demolar { get; } = new();
    public List<(string Ad, Action<Uygulama> Calistir)> Testler { get; } = new();

    static void Ekle<T>(Dictionary<string, List<T>> d, string v, T x)
    {
        if (!d.TryGetValue(v, out var l)) d[v] = l = new List<T>();
        l.Add(x);
    }

    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> f) => Ekle(DetayEkler, varlik, f);
    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> f) => Ekle(Sanallar, varlik, (alan, f));
    public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> f) => Ekle(Varsayilanlar, varlik, (alan, f));
    public void KaydetOnce(string varlik, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> f) => Ekle(KaydetOnceler, varlik, f);
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> f) => Ekle(KaydetSonralar, varlik, f);
    public void SilOnce(string varlik, Action<Kayit, Uygulama> f) => Ekle(SilOnceler, varlik, f);
    public void SilSonra(string varlik, Action<Kayit, Uygulama> f) => Ekle(SilSonralar, varlik, f);
    public void FormOnce(string varlik, Func<Kayit, Uygulama, long?, Kayit> f) => Ekle(FormOnceler, varlik, f);
    public void ListeKosul(string varlik, Func<Uygulama, Kosul?> f) => ListeKosullari[varlik] = f;
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> f) => SatirRenkleri[varlik] = f;
    public void PanoOzel(int sira, Func<Uygulama, object?> f) => Panolar[sira] = f;
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> f) => Raporlar[ad] = f;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> f) => BelgeKosullari[belge] = f;
    public void BelgeYaz(string belge, Action<CY.Belge.BelgeYazici, Kayit, Uygulama> f) => Belgeler[belge] = f;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object> f) => Sayfalar[ad] = f;
    public void Baslangic(Action<Uygulama> f) => Baslangiclar.Add(f);
    public void Demo(Action<Uygulama> f) => Demolar.Add(f);
    public void Test(string ad, Action<Uygulama> f) => Testler.Add((ad, f));
}

/// <summary>What a page or report gets: its parameters, the record it opened from, and a redraw.</summary>
public sealed class SayfaBaglami
{
    readonly Action yenile;

    /// <param name="parametreler">An anonymous object or a dictionary; values are kept as text.</param>
    public SayfaBaglami(object? parametreler, long? id, Action yenile)
    {
        this.yenile = yenile;
        Id = id;
        if (parametreler is IEnumerable<KeyValuePair<string, string>> d)
            foreach (var (k, v) in d) Parametreler[k] = v;
        else if (parametreler != null)
            foreach (var p in parametreler.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                Parametreler[p.Name] = Cevir.Metin(p.GetValue(parametreler));
    }

    public Dictionary<string, string> Parametreler { get; } = new(StringComparer.Ordinal);
    public long? Id { get; }

    public object? Al(string anahtar) => Parametreler.TryGetValue(anahtar, out var v) ? v : null;

    /// <summary>Draws the page again with the current <see cref="Parametreler"/>.</summary>
    public void Yenile() => yenile();
}
