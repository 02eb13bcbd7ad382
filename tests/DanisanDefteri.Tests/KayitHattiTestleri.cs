/*
 * Exercises the save pipeline through Uygulama.Kaydet on a database with no demo data. Hazirla
 * creates one expert, a client assigned to that expert and a consent record of type
 * kvkk_aydinlatma, then returns the environment with both ids. Since the Ortam comes back inside a
 * tuple, each test disposes it with its own using. The checks cover rejected saves that leave no
 * rows, validation messages that name the row and field, an empty link value read back as NULL,
 * and derived fields recomputed on edit.
 */
using CY.Veri;
using DanisanDefteri;
using Xunit;

namespace DanisanDefteri.Tests;

/// <summary>The save pipeline the rules rest on: transactions, savepoints, required fields, NULL keys, formulas.</summary>
public class KayitHattiTestleri
{
    static (Ortam O, long Danisan, long Uzman) Hazirla()
    {
        var o = new Ortam(demo: false);
        var uzman = o.App.Kaydet("uzman", new Kayit { ["ad_soyad"] = "Test Uzman" });
        var d = o.App.Kaydet("danisan", new Kayit { ["ad_soyad"] = "Hat", ["telefon"] = "0532 000 10 01", ["sorumlu_uzman_id"] = uzman });
        o.App.Kaydet("onam_kaydi", new Kayit { ["danisan_id"] = d, ["tur"] = "kvkk_aydinlatma", ["onay_tarihi"] = Tr.Simdi() });
        return (o, d, uzman);
    }

    [Fact]
    public void Seride_cakisan_kopya_atlanir_digerleri_kalir()
    {
        var (o, d, u) = Hazirla();
        using var _ = o;
        var bildirimler = new List<string>();
        o.App.Bildirim += (tur, m) => bildirimler.Add(tur);
        // The series starts 30 days from today at 07:00, and the appointment added first sits 7
        // days after that at the same hour, on the date of the series' second weekly copy.
        var gun = Tr.TarihEkle(Tr.Bugun(), 30);
        o.App.Kaydet("randevu", new Kayit { ["danisan_id"] = d, ["uzman_id"] = u, ["baslangic"] = Tr.TarihEkle(gun, 7) + " 07:00:00", ["sure_dk"] = 50, ["durum"] = "planlandi" });
        var ilk = o.App.Kaydet("randevu", new Kayit { ["danisan_id"] = d, ["uzman_id"] = u, ["baslangic"] = gun + " 07:00:00", ["sure_dk"] = 50,
            ["tekrar"] = "haftalik", ["tekrar_adet"] = 3 });
        // Of the three weekly copies (day 30, 37, 44), the one on day 37 collides and is skipped.
        // So two rows share the first record's seri_no, and a warning notification is raised.
        Assert.Equal(2, o.App.Say("randevu", new Kosul { ["seri_no"] = o.App.Bul("randevu", ilk)!.Metin("seri_no") }));
        Assert.Contains("uyari", bildirimler);
    }

    [Fact]
    public void Reddedilen_kayit_hicbir_iz_birakmaz_ve_zorunlu_alanlar_bildirilir()
    {
        var (o, d, _) = Hazirla();
        using var __ = o;
        var once = o.App.Say("danisan", null);
        // A corporate invoice type without an institution title is rejected, and the unchanged
        // client count shows the insert was fully undone.
        Assert.Throws<Hata>(() => o.App.Kaydet("danisan", new Kayit { ["ad_soyad"] = "Kurum", ["fatura_tipi"] = "kurumsal_stopajli" }));
        Assert.Equal(once, o.App.Say("danisan", null));

        // ThrowsAny followed by IsType pins the exact type DogrulamaHatasi;
        // ClinicHelpers.HataMetni supplies the text that must mention a required field.
        var e = Assert.ThrowsAny<Exception>(() => o.App.Kaydet("tahsilat", new Kayit { ["danisan_id"] = d }));
        Assert.IsType<DogrulamaHatasi>(e);
        Assert.Contains("zorunlu", ClinicHelpers.HataMetni(e));
        Assert.Equal(0, o.App.Say("tahsilat", null));
    }

    [Fact]
    public void Besini_secilmemis_diyet_kalemi_satiri_ve_alaniyla_reddedilir()
    {
        var (o, _, _) = Hazirla();
        using var __ = o;
        var besin = o.App.Kaydet("besin", new Kayit { ["ad"] = "Yulaf", ["enerji_kcal_100g"] = 380, ["olcu_gram"] = 10 });
        var plan = new Kayit { ["sablon_mu"] = 1, ["sablon_adi"] = "Şablon", ["hedef_kcal"] = 1800, ["durum"] = "taslak" };
        var kalemler = new List<Kayit>
        {
            new() { ["ogun"] = "kahvalti", ["besin_id"] = besin, ["miktar"] = 4 },
            new() { ["ogun"] = "ogle", ["miktar"] = 2 },
        };
        // The second item has no besin_id. The single error entry names it as row 2 (counted from
        // one), and no plan row is written although the first item is valid.
        var e = Assert.Throws<DogrulamaHatasi>(() => o.App.Kaydet("diyet_plani", plan, null, kalemler));
        Assert.Equal("2. satır: Besin zorunludur.", Assert.Single(e.Hatalar).Value);
        Assert.Equal(0, o.App.Say("diyet_plani", null));
    }

    [Fact]
    public void Bos_baglanti_null_saklanir_ve_formul_duzenlemede_yenilenir()
    {
        var (o, d, u) = Hazirla();
        using var _ = o;
        var h = o.App.Kaydet("hizmet", new Kayit { ["ad"] = "Tek seans", ["fiyat"] = 900, ["sure_dk"] = 50 });
        // A form leaves the package empty as "": it must read back as no package (NULL), so the
        // fee counts in the balance as a session outside packages.
        o.App.Kaydet("randevu", new Kayit { ["danisan_id"] = d, ["uzman_id"] = u, ["hizmet_id"] = h, ["paket_satis_id"] = "",
            ["baslangic"] = Tr.Bugun() + " 05:00:00", ["durum"] = "geldi" });
        // The visit marked geldi adds its 900 fee to the balance, which depends on the empty
        // package id reading back as NULL.
        Assert.Equal(900m, ClinicHelpers.DanisanBakiye(o.App, d));

        var ph = o.App.Kaydet("hizmet", new Kayit { ["ad"] = "Paket", ["tur"] = "paket", ["seans_sayisi"] = 4, ["fiyat"] = 4000 });
        var p = o.App.Kaydet("paket_satis", new Kayit { ["danisan_id"] = d, ["hizmet_id"] = ph, ["satis_tarihi"] = Tr.Bugun() });
        // The discount is applied by editing the existing row p, so net 4000 − 400 = 3600 and
        // per-session 3600 / 4 = 900 must be recomputed on update.
        o.App.Kaydet("paket_satis", new Kayit { ["indirim_tutari"] = 400 }, p);
        var ps = o.App.Bul("paket_satis", p)!;
        Assert.Equal(3600m, ps.Ondalik("net_tutar"));
        Assert.Equal(900m, ps.Ondalik("birim_seans_fiyati"));
        // The sale also receives a number with the PKT- prefix.
        Assert.StartsWith("PKT-", ps.Metin("no"));
    }
}
