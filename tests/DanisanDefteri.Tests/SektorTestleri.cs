/*
 * Checks the sector's registration on a bare Davranis, six decision tests and dashboards under
 * keys 6, 7 and 8, then runs the program entry with --test while capturing console output.
 */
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
    public void Program_test_argumaniyla_alti_karar_testini_calistirir_ve_hepsi_gecer()
    {
        var yazi = new StringWriter();
        var onceki = Console.Out;
        Console.SetOut(yazi);
        int hatali;
        // Console output is restored in finally even if Calistir throws, so later tests write
        // normally.
        try { hatali = CY.Arayuz.Baslat.Calistir(new DanisanDefteriSektoru(), new[] { "--test" }); }
        finally { Console.SetOut(onceki); }
        // The output names each failed test with its message.
        Assert.True(hatali == 0, yazi.ToString());
        Assert.Contains("6 passed, 0 failed", yazi.ToString());
    }
}
