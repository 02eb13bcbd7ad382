using CY.Veri;
using DanisanDefteri;
using Xunit;

namespace DanisanDefteri.Tests;

public class SektorTestleri
{
    [Fact]
    public void Davranislar_test_surecinde_calisir_ve_alti_karar_testini_kaydeder()
    {
        var d = new Davranis();
        new DanisanDefteriSektoru().Davranislar(d);
        Assert.Equal(6, d.Testler.Count);
        Assert.Equal(new[] { 6, 7, 8 }, d.Panolar.Keys);
    }

    [Fact]
    public void Karar_testlerinin_hepsi_gecer()
    {
        var d = new Davranis();
        new DanisanDefteriSektoru().Davranislar(d);
        var sonuclar = KararTestleri.Calistir(d, Sema.Yukle(typeof(DanisanDefteriSektoru).Assembly));
        Assert.Equal(6, sonuclar.Count);
        var hatalar = sonuclar.Where(s => !s.Gecti).Select(s => s.Ad + ": " + s.Mesaj).ToList();
        Assert.True(hatalar.Count == 0, string.Join("\n", hatalar));
    }
}
