using CY.Veri;
using DanisanDefteri;

namespace DanisanDefteri.Tests;

/// <summary>The sector joined as the program joins it, on a fresh database in a temporary folder.</summary>
public sealed class Ortam : IDisposable
{
    public Davranis Davranis { get; } = new();
    public Sema Sema { get; } = Sema.Yukle(typeof(DanisanDefteriSektoru).Assembly);
    public string Klasor { get; } = Path.Combine(Path.GetTempPath(), "dd-test-" + Guid.NewGuid().ToString("N"));
    public Uygulama App { get; }

    /// <param name="demo">Load the demo data behind a signed-in administrator, as the first start does.</param>
    public Ortam(bool demo = true, bool testKipi = true)
    {
        new DanisanDefteriSektoru().Davranislar(Davranis);
        App = new Uygulama(Davranis, Sema, Klasor, testKipi);
        var yonetici = App.KullaniciOlustur("Yönetici", "yonetici@test.local", "Gizli1234", "yonetici", null, null);
        App.Kimlik.OturumAc(App.Bul("sistem_kullanici", yonetici)!);
        if (demo) App.DemoYukle();
    }

    /// <summary>Signs in a demo user (password Demo1234).</summary>
    public Kayit Giris(string eposta)
    {
        var k = App.SifreDogrula(eposta, "Demo1234") ?? throw new InvalidOperationException("no user " + eposta);
        App.Kimlik.OturumAc(k);
        return k;
    }

    public void Dispose()
    {
        App.Dispose();
        try { Directory.Delete(Klasor, true); } catch (IOException) { }
    }
}
