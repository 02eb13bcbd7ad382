/*
 * Renders registered print documents with BelgeYazici.Olustur against the demo data that Ortam
 * loads, then checks the HTML by substring. Expected texts come from the same records the document
 * reads and go through H, so a value holding &, <, >, or quotes still matches its escaped form in
 * the output. Each test builds its own Ortam, and disposing it removes the temporary folder.
 */
using CY.Belge;
using CY.Veri;
using Xunit;

namespace DanisanDefteri.Tests;

/// <summary>The registered documents, rendered through the platform as the shell prints them.</summary>
public sealed class BelgeTestleri
{
    /// <summary>The writer's HTML escaping, for comparing texts.</summary>
    static string H(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");

    [Fact]
    public void OnayliPlaninDiyetListesiDanisaniOgunleriSecenekleriVeOnayiTasir()
    {
        using var o = new Ortam();
        // Asks for the lowest-id non-template plan in one of the two given states; Single fails
        // the test if the demo data yields no such row.
        var plan = o.App.Listele("diyet_plani", new Kosul { ["durum"] = new[] { "onayli", "yayinlandi" }, ["sablon_mu"] = 0 }, "id", 1).Single();
        var html = BelgeYazici.Olustur(o.App, "diyet-listesi", plan.Id);

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("size: A4", html);
        Assert.Contains(H(o.App.Bul("danisan", plan.Tam("danisan_id"))!.Metin("ad_soyad")), html);
        var kalemler = o.App.Kalemler("diyet_plani", plan.Id);
        // Only meals that have at least one item on this plan are expected as table headers, with
        // labels taken from ClinicHelpers.Ogun.
        foreach (var (kod, etiket) in ClinicHelpers.Ogun.Where(g => kalemler.Any(k => k.Metin("ogun") == g.Kod)))
            Assert.Contains($"<th>{H(etiket)}</th>", html);
        foreach (var k in kalemler)
        {
            Assert.Contains(H(Tr.TrKucuk(o.App.Bul("besin", k.Tam("besin_id"))!.Metin("ad"))), html);
            // The gram amount is formatted with the same Tr.SayiKisa call as the expected text, so
            // the number matches the document digit for digit.
            Assert.Contains("(" + Tr.SayiKisa(k["gram"], 4) + " g)", html);
        }
        // Proves the plan really has a B alternative, so the two option headings below are checked
        // against data that needs them.
        Assert.Contains(kalemler, k => k.Metin("alternatif") == "b");
        Assert.Contains("<b>A seçeneği:</b>", html);
        Assert.Contains("<b>B seçeneği:</b>", html);
        Assert.Contains("Onay: " + Tr.TarihSaatBicim(plan["onay_tarihi"]), html);
        Assert.DoesNotContain("**", html);
    }

    [Fact]
    public void SablonOlmayanTaslakPlanYazdirilmaz()
    {
        using var o = new Ortam();
        var plan = o.App.Listele("diyet_plani", new Kosul { ["durum"] = "taslak", ["sablon_mu"] = 0 }, "id", 1).Single();
        var asil = o.Davranis.Belgeler["diyet-listesi"];
        var yazildi = false;
        // Wraps the registered writer to record whether it ran; with the flag still false after
        // the throw, the draft is rejected before the document function is called.
        o.Davranis.Belgeler["diyet-listesi"] = (b, k, app) => { yazildi = true; asil(b, k, app); };

        var hata = Assert.Throws<Hata>(() => BelgeYazici.Olustur(o.App, "diyet-listesi", plan.Id));
        Assert.Contains("yazdırılamaz", hata.Message);
        Assert.False(yazildi);
    }

    [Fact]
    public void VeliOnamiFormuVeliyiBaslikVeMetniFirmaAdiylaTasir()
    {
        using var o = new Ortam();
        var onam = o.App.Listele("onam_kaydi", new Kosul { ["tur"] = "veli_onami" }, "id", 1).Single();
        var danisan = o.App.Bul("danisan", onam.Tam("danisan_id"))!;
        var html = BelgeYazici.Olustur(o.App, "onam-formu", onam.Id);

        // Without this guard, an empty guardian name would make the Contains check below pass on
        // any HTML.
        Assert.NotEmpty(danisan.Metin("veli_ad_soyad"));
        Assert.Contains(H(danisan.Metin("veli_ad_soyad")), html);
        Assert.Contains("Veli / vasi", html);
        Assert.Contains(H(ClinicHelpers.OnamTurleri["veli_onami"]), html);
        Assert.Contains("Velisi / vasisi bulunduğum 18 yaşından küçük danışanın", html);
        // The firm name from the settings must appear inside the div with class firma.
        Assert.Contains($"<div class=\"firma\">{H(o.App.Ayar("firma_adi")!)}</div>", html);
    }

    [Fact]
    public void OnamFormuBasligiOfisinAdresiniVeTelefonunuTasir()
    {
        using var o = new Ortam();
        // With no filter, this takes the first consent record by id, whatever its type.
        var onam = o.App.Listele("onam_kaydi", null, "id", 1).Single();
        var html = BelgeYazici.Olustur(o.App, "onam-formu", onam.Id);

        // Guards against an empty address setting, which would make the Contains check pass
        // trivially.
        Assert.NotEmpty(o.App.Ayar("firma_adres")!);
        Assert.Contains(H(o.App.Ayar("firma_adres")!), html);
        Assert.Contains(H(o.App.Ayar("firma_telefon")!), html);
    }
}
