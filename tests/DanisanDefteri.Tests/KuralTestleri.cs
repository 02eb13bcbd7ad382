/*
 * Checks the sector's data rules through the hooks DanisanDefteriSektoru registers: duplicate
 * phones, consent state, encrypted anamnesis, package validity and freezing, appointment deletion,
 * measurement differences, note locking, payments, role access, settings, sign-in and the key
 * file. Tests start either from the full demo data or from UzmanliOrtam, an empty database with
 * one expert. YeniDanisan adds clients so each one has an expert and a consent record.
 * Role-dependent tests switch the user with Ortam.Giris, and every later call runs as that user
 * until the next switch.
 */
using CY.Veri;
using DanisanDefteri;
using Xunit;

namespace DanisanDefteri.Tests;

/// <summary>The data jobs the decision tests do not cover, through the sector's registered hooks.</summary>
public class KuralTestleri
{
    static long YeniDanisan(Uygulama app, string ad, string tel, Kayit? ek = null)
    {
        // The lowest-id expert becomes responsible, which under UzmanliOrtam is the only one;
        // fields in ek, such as ayni_telefon_onay, are merged in through Birlestir.
        var k = new Kayit { ["ad_soyad"] = ad, ["telefon"] = tel, ["dogum_tarihi"] = "1990-01-01", ["durum"] = "aktif",
            ["sorumlu_uzman_id"] = app.Db.DegerTam("SELECT `id` FROM `uzman` ORDER BY `id` LIMIT 1") }.Birlestir(ek);
        var id = app.Kaydet("danisan", k);
        app.Kaydet("onam_kaydi", new Kayit { ["danisan_id"] = id, ["tur"] = "kvkk_aydinlatma", ["onay_tarihi"] = Tr.Simdi() });
        return id;
    }

    /// <summary>A database without demo data, holding one expert.</summary>
    static Ortam UzmanliOrtam()
    {
        var o = new Ortam(demo: false);
        o.App.Kaydet("uzman", new Kayit { ["ad_soyad"] = "Test Uzman" });
        return o;
    }

    /// <summary>
    /// Finds the one virtual field registered for table v under the name alan and evaluates it on
    /// k; Single fails if there are zero or several.
    /// </summary>
    static object? Sanal(Ortam o, string v, string alan, Kayit k) =>
        o.Davranis.Sanallar[v].Single(s => s.Alan == alan).Hesap(k, o.App);

    [Fact]
    public void Demo_yuklenir()
    {
        using var o = new Ortam();
        var app = o.App;
        // These counts are fixed by the demo loader: 3 experts and 16 clients.
        Assert.Equal(3, app.Say("uzman", null));
        Assert.Equal(16, app.Say("danisan", null));
        foreach (var v in new[] { "onam_kaydi", "paket_satis", "randevu", "tahsilat", "diyet_plani", "seans_notu", "olcek_uygulama", "not_erisim" })
            Assert.True(app.Say(v, null) > 0, v);
        // Four non-administrator users, the same number as the demo roles other tests sign in as.
        Assert.Equal(4, app.Db.DegerTam("SELECT COUNT(*) FROM `sistem_kullanici` WHERE `rol` <> 'yonetici'"));
    }

    [Fact]
    public void Danisan_mukerrer_telefon_ve_kurumsal_unvan()
    {
        using var o = UzmanliOrtam();
        var app = o.App;
        YeniDanisan(app, "Bir", "0532 111 22 33");
        // The second number is written with a country code and different separators yet still
        // counts as a duplicate, so the comparison does not go by the raw text.
        Assert.Throws<Hata>(() => YeniDanisan(app, "İki", "+90 (532) 111 2233"));
        // With ayni_telefon_onay set, the same number (here without spaces) is accepted.
        var ikinci = YeniDanisan(app, "İki", "05321112233", new Kayit { ["ayni_telefon_onay"] = 1 });
        Assert.True(ikinci > 0);
        // Switching an existing client to the corporate invoice type without an institution title
        // fails, and the message names the missing field.
        var e = Assert.Throws<Hata>(() => app.Kaydet("danisan", new Kayit { ["fatura_tipi"] = "kurumsal_stopajli" }, YeniDanisan(app, "Üç", "0532 111 22 34")));
        Assert.Contains("kurum ünvanı", e.Message);
    }

    [Fact]
    public void Onam_surumu_geri_cekme_ve_paylasim()
    {
        using var o = UzmanliOrtam();
        var app = o.App;
        var d = YeniDanisan(app, "Onam", "0532 000 00 01");
        var kvkk = app.Listele("onam_kaydi", new Kosul { ["danisan_id"] = d }).Single();
        Assert.Equal("v2026.1", kvkk.Metin("metin_surumu"));
        // A fresh consent record counts as current (guncel = 1).
        Assert.Equal(1, Sanal(o, "onam_kaydi", "guncel", kvkk));

        var pay = app.Kaydet("onam_kaydi", new Kayit { ["danisan_id"] = d, ["tur"] = "uzman_paylasim", ["onay_tarihi"] = Tr.Simdi() });
        // An expert-sharing consent sets the client's uzmanlar_arasi_paylasim flag to 1.
        // Withdrawing it stamps geri_cekilme_tarihi, makes guncel 0 and clears the flag.
        Assert.Equal(1, app.Bul("danisan", d)!.Tam("uzmanlar_arasi_paylasim"));
        app.Kaydet("onam_kaydi", new Kayit { ["geri_cekildi"] = 1 }, pay);
        var geri = app.Bul("onam_kaydi", pay)!;
        Assert.False(Cevir.Bos(geri["geri_cekilme_tarihi"]));
        Assert.Equal(0, Sanal(o, "onam_kaydi", "guncel", geri));
        Assert.Equal(0, app.Bul("danisan", d)!.Tam("uzmanlar_arasi_paylasim"));
    }

    [Fact]
    public void Anamnez_sifreli_saklanir_ve_yalniz_yazarina_acilir()
    {
        using var o = new Ortam();
        var app = o.App;
        // Signed in as the psychologist, who becomes the author of the anamnesis.
        o.Giris("psikolog@demo.local");
        var d = YeniDanisan(app, "Anamnez Danışanı", "0532 000 00 02");
        var id = app.Kaydet("anamnez", new Kayit { ["danisan_id"] = d, ["tur"] = "psikoloji", ["tarih"] = Tr.Bugun(), ["aile_oykusu"] = "Gizli öykü 815" });
        var ham = app.Db.Satir("SELECT * FROM `anamnez` WHERE `id` = ?", id)!;
        // The stored row keeps only ClinicHelpers.SifreliIsaret in the field, and the sifreli
        // column does not hold the plaintext digits.
        Assert.Equal(ClinicHelpers.SifreliIsaret, ham.Metin("aile_oykusu"));
        Assert.DoesNotContain("815", ham.Metin("sifreli"));

        var formOnce = o.Davranis.FormOnceler["anamnez"].Single();
        var erisim = app.Say("not_erisim", new Kosul { ["varlik"] = "anamnez", ["kayit_id"] = id });
        // For the author, the form hook returns the plaintext. Afterwards the number of
        // edit-access rows for this record equals the total access rows counted before, plus one.
        Assert.Equal("Gizli öykü 815", formOnce(app.Bul("anamnez", id)!, app, id).Metin("aile_oykusu"));
        Assert.Equal(erisim + 1, app.Say("not_erisim", new Kosul { ["varlik"] = "anamnez", ["kayit_id"] = id, ["islem"] = "duzenleme" }));

        o.Giris("diyetisyen@demo.local");
        // Another user gets only the marker from the same hook.
        Assert.Equal(ClinicHelpers.SifreliIsaret, formOnce(app.Bul("anamnez", id)!, app, id).Metin("aile_oykusu"));
    }

    [Fact]
    public void Paket_gecerlilik_dondurma_ve_silme()
    {
        using var o = new Ortam();
        var app = o.App;
        var d = YeniDanisan(app, "Paket Danışanı", "0532 000 00 03");
        var h = app.Kaydet("hizmet", new Kayit { ["ad"] = "Test paketi", ["tur"] = "paket", ["seans_sayisi"] = 2, ["gecerlilik_gun"] = 30, ["fiyat"] = 2000, ["gelmeme_ucret_orani"] = 100 });
        var p = app.Kaydet("paket_satis", new Kayit { ["danisan_id"] = d, ["hizmet_id"] = h, ["satis_tarihi"] = Tr.Bugun() });
        // The validity end is the sale date plus the service's 30 days.
        Assert.Equal(Tr.TarihEkle(Tr.Bugun(), 30), app.Bul("paket_satis", p)!.Metin("gecerlilik_bitis"));

        // Freezing from one day back to one day ahead sets durum to donduruldu and moves the end
        // from day 30 to day 32.
        app.Kaydet("paket_satis", new Kayit { ["dondurma_baslangic"] = Tr.TarihEkle(Tr.Bugun(), -1), ["dondurma_bitis"] = Tr.TarihEkle(Tr.Bugun(), 1) }, p);
        var donuk = app.Bul("paket_satis", p)!;
        Assert.Equal("donduruldu", donuk.Metin("durum"));
        Assert.Equal(Tr.TarihEkle(Tr.Bugun(), 32), donuk.Metin("gecerlilik_bitis"));

        // With the freeze cleared, one appointment with status gelmedi on the package is enough
        // for Sil to refuse, and the row stays.
        app.Kaydet("paket_satis", new Kayit { ["dondurma_baslangic"] = null, ["dondurma_bitis"] = null }, p);
        app.Kaydet("randevu", new Kayit { ["danisan_id"] = d, ["paket_satis_id"] = p, ["baslangic"] = Tr.TarihEkle(Tr.Bugun(), 2) + " 07:00:00", ["durum"] = "gelmedi" });
        Assert.Throws<Hata>(() => app.Sil("paket_satis", p));
        Assert.NotNull(app.Bul("paket_satis", p));
    }

    [Fact]
    public void Randevu_silme_kurallari_ve_seans_iadesi()
    {
        using var o = new Ortam();
        var app = o.App;
        var d = YeniDanisan(app, "Randevu Danışanı", "0532 000 00 04");
        var h = app.Kaydet("hizmet", new Kayit { ["ad"] = "Test paketi", ["tur"] = "paket", ["seans_sayisi"] = 4, ["fiyat"] = 4000 });
        var p = app.Kaydet("paket_satis", new Kayit { ["danisan_id"] = d, ["hizmet_id"] = h, ["satis_tarihi"] = Tr.Bugun() });
        var geldi = app.Kaydet("randevu", new Kayit { ["danisan_id"] = d, ["paket_satis_id"] = p, ["baslangic"] = Tr.Bugun() + " 06:00:00", ["durum"] = "geldi" });
        // One attended session out of 4 leaves 3.
        Assert.Equal(3, app.Bul("paket_satis", p)!.Tam("kalan_seans"));
        // An attended appointment cannot be deleted.
        Assert.Throws<Hata>(() => app.Sil("randevu", geldi));

        // An appointment that still counts against the package (as older data may) is deleted:
        // the package gets the session back.
        var plan = app.Kaydet("randevu", new Kayit { ["danisan_id"] = d, ["paket_satis_id"] = p, ["baslangic"] = Tr.TarihEkle(Tr.Bugun(), 3) + " 06:00:00" });
        // Db.Guncelle writes the flag with no hooks, so PaketYenile recounts to 2 remaining.
        // Deleting that appointment brings the count back to 3.
        app.Db.Guncelle("randevu", new Kayit { ["paketten_dusuldu"] = 1 }, plan);
        ClinicHelpers.PaketYenile(app, p);
        Assert.Equal(2, app.Bul("paket_satis", p)!.Tam("kalan_seans"));
        app.Sil("randevu", plan);
        Assert.Equal(3, app.Bul("paket_satis", p)!.Tam("kalan_seans"));
    }

    [Fact]
    public void Olcum_farklari_silmede_yenilenir_ve_bel_oranlari()
    {
        using var o = UzmanliOrtam();
        var app = o.App;
        var d = YeniDanisan(app, "Ölçüm", "0532 000 00 05");
        // Every measurement shares height 160, waist 80 and hip 100; only the date and weight
        // vary.
        long Olc(int gun, decimal kilo) => app.Kaydet("olcum", new Kayit
            { ["danisan_id"] = d, ["tarih"] = Tr.TarihEkle(Tr.Bugun(), gun), ["kilo_kg"] = kilo, ["boy_cm"] = 160, ["bel_cm"] = 80, ["kalca_cm"] = 100 });
        Olc(-20, 80m);
        var orta = Olc(-10, 78m);
        var son = Olc(0, 77m);
        // The difference is taken from the previous measurement by date: 77 − 78 = −1.
        Assert.Equal(-1m, app.Bul("olcum", son)!.Ondalik("onceki_fark_kg"));
        app.Sil("olcum", orta);
        var s = app.Bul("olcum", son)!;
        // After the middle one is deleted, the difference is recomputed against day −20: 77 − 80 =
        // −3. The ratios are 80/100 = 0.8 and 80/160 = 0.5.
        Assert.Equal(-3m, s.Ondalik("onceki_fark_kg"));
        Assert.Equal(0.8m, s.Ondalik("bel_kalca_orani"));
        Assert.Equal(0.5m, s.Ondalik("bel_boy_orani"));
    }

    [Fact]
    public void Seans_notlari_72_saatte_toplu_kilitlenir()
    {
        using var o = new Ortam();
        var app = o.App;
        o.Giris("psikolog@demo.local");
        var d = YeniDanisan(app, "Not Danışanı", "0532 000 00 06");
        // The two notes sit 73 and 71 hours back, one on each side of 72 hours, and NotlariKilitle
        // locks only the older one.
        var eski = app.Kaydet("seans_notu", new Kayit { ["danisan_id"] = d, ["tarih"] = ClinicHelpers.Zaman(Saat.Simdi.AddHours(-73)), ["icerik"] = "eski" });
        var yeni = app.Kaydet("seans_notu", new Kayit { ["danisan_id"] = d, ["tarih"] = ClinicHelpers.Zaman(Saat.Simdi.AddHours(-71)), ["icerik"] = "yeni" });
        ClinicHelpers.NotlariKilitle(app);
        Assert.Equal(1, app.Bul("seans_notu", eski)!.Tam("kilitli"));
        Assert.Equal(0, app.Bul("seans_notu", yeni)!.Tam("kilitli"));
    }

    [Fact]
    public void Tahsilat_uzmana_gore_listelenir_ve_iade_odeneni_dusurur()
    {
        using var o = new Ortam();
        var app = o.App;
        var ben = o.Giris("diyetisyen@demo.local");
        var uzman = ClinicHelpers.UzmanId(app);
        // ErisimKosulu gives the row filter for the signed-in dietitian. Every listed payment
        // carries that expert's id, and the list is strictly shorter than the full table.
        var liste = app.Listele("tahsilat", app.Motor.ErisimKosulu("tahsilat"));
        Assert.NotEmpty(liste);
        Assert.All(liste, t => Assert.Equal(uzman, t.Tam("uzman_id")));
        Assert.True(liste.Count < app.Say("tahsilat", null));

        var d = YeniDanisan(app, "Ödeme", "0532 000 00 07");
        var h = app.Kaydet("hizmet", new Kayit { ["ad"] = "Test paketi", ["tur"] = "paket", ["seans_sayisi"] = 4, ["fiyat"] = 4000 });
        var p = app.Kaydet("paket_satis", new Kayit { ["danisan_id"] = d, ["hizmet_id"] = h, ["satis_tarihi"] = Tr.Bugun() });
        app.Kaydet("tahsilat", new Kayit { ["danisan_id"] = d, ["paket_satis_id"] = p, ["tarih"] = Tr.Bugun(), ["tutar"] = 1000 });
        // A refund of 300 (iade_mi = 1) reduces the amount paid: 1000 − 300 = 700 paid and 4000 −
        // 700 = 3300 owed, which is also the client's balance.
        app.Kaydet("tahsilat", new Kayit { ["danisan_id"] = d, ["paket_satis_id"] = p, ["tarih"] = Tr.Bugun(), ["tutar"] = 300, ["iade_mi"] = 1 });
        var ps = app.Bul("paket_satis", p)!;
        Assert.Equal(700m, ps.Ondalik("odenen"));
        Assert.Equal(3300m, ps.Ondalik("kalan_borc"));
        Assert.Equal(3300m, ClinicHelpers.DanisanBakiye(app, d));
    }

    [Fact]
    public void Erisim_uzman_kendi_ve_ikinci_uzmani_oldugu_danisanlari_gorur_ve_rol_matrisi()
    {
        using var o = new Ortam();
        var app = o.App;
        o.Giris("psikolog@demo.local");
        var u = ClinicHelpers.UzmanId(app);
        var liste = app.Listele("danisan", app.Motor.ErisimKosulu("danisan"));
        // The filtered list must match a raw count of clients where the expert is responsible or
        // second, and it holds fewer than all 16.
        Assert.Equal(app.Db.DegerTam("SELECT COUNT(*) FROM `danisan` WHERE `sorumlu_uzman_id` = ? OR `ikinci_uzman_id` = ?", u, u), liste.Count);
        Assert.True(liste.Count < 16);
        Assert.False(app.Kimlik.Izin("besin", "yaz"));

        // Read through Db, whose raw SQL applies no role filter, before switching to the
        // secretary.
        var plan = app.Db.DegerTam("SELECT `id` FROM `diyet_plani` WHERE `sablon_mu` = 0 ORDER BY `id` LIMIT 1");
        o.Giris("sekreter@demo.local");
        Assert.True(app.Kimlik.Izin("randevu", "yaz"));
        Assert.False(app.Kimlik.Izin("seans_notu", "oku"));
        // The secretary may write appointments but cannot read session notes or reach a
        // non-template diet plan. The finance user may write payments but cannot read clients.
        Assert.False(app.Motor.ErisimVar("diyet_plani", plan));
        o.Giris("mali@demo.local");
        Assert.True(app.Kimlik.Izin("tahsilat", "yaz"));
        Assert.False(app.Kimlik.Izin("danisan", "oku"));
    }

    [Fact]
    public void Risk_panosu_olcek_okuyamayan_role_bos_uzmana_kendi_sonuclari()
    {
        using var o = new Ortam();
        var app = o.App;
        // The query of DdArayuz.PanoRisk.
        List<Kayit> Risk() => app.Listele("olcek_uygulama", new Kosul { ["risk_uyarisi"] = 1, ["tarih >="] = Tr.TarihEkle(Tr.Bugun(), -30, "day") }
            + app.Motor.ErisimKosulu("olcek_uygulama"), "tarih DESC", 8);
        o.Giris("sekreter@demo.local");
        // A role that cannot read scales gets an empty board, while the psychologist sees only
        // rows with their own expert id.
        Assert.Empty(Risk());
        o.Giris("psikolog@demo.local");
        var u = ClinicHelpers.UzmanId(app);
        var liste = Risk();
        Assert.NotEmpty(liste);
        Assert.All(liste, r => Assert.Equal(u, r.Tam("uzman_id")));
    }

    [Fact]
    public void Sektor_ayari_varsayilan_ve_kayitli_deger()
    {
        using var o = new Ortam(demo: false);
        // With nothing stored, the default 24 comes back. After AyarYaz stores the text "12",
        // Cevir.Tam reads it as 12.
        Assert.Equal(24L, Cevir.Tam(o.App.SektorAyar("iptal_suresi_saat", 24)));
        o.App.AyarYaz("iptal_suresi_saat", "12");
        Assert.Equal(12L, Cevir.Tam(o.App.SektorAyar("iptal_suresi_saat", 24)));
    }

    [Fact]
    public void Giris_dogru_ve_yanlis_parola()
    {
        using var o = new Ortam(demo: false);
        // The right password returns the user. The same password with a different letter case
        // fails, and so does an unknown address; both return null.
        Assert.Equal("Yönetici", o.App.SifreDogrula("yonetici@test.local", "Gizli1234")?.Metin("ad_soyad"));
        Assert.Null(o.App.SifreDogrula("yonetici@test.local", "gizli1234"));
        Assert.Null(o.App.SifreDogrula("yok@test.local", "Gizli1234"));
    }

    [Fact]
    public void Sifreleme_anahtari_dosyasi_bir_kez_uretilir_bozuksa_reddedilir()
    {
        // With testKipi false, the first Anahtar call writes the key file in the test folder, and
        // a second call returns the same bytes. The last non-empty line not starting with # holds
        // the key in Base64.
        using (var o = new Ortam(demo: false, testKipi: false))
        {
            var a = ClinicHelpers.Anahtar(o.App);
            var dosya = Path.Combine(o.Klasor, "sifre-anahtari.key");
            Assert.True(File.Exists(dosya));
            Assert.Equal(a, ClinicHelpers.Anahtar(o.App));
            Assert.Equal(Convert.ToBase64String(a), File.ReadAllLines(dosya).Last(l => l.Length > 0 && !l.StartsWith('#')));
        }
        using (var o = new Ortam(demo: false, testKipi: false))
        {
            var dosya = Path.Combine(o.Klasor, "sifre-anahtari.key");
            // A damaged file makes Anahtar throw, and the file is left as it was rather than
            // overwritten.
            File.WriteAllText(dosya, "bozuk");
            Assert.Throws<Hata>(() => ClinicHelpers.Anahtar(o.App));
            Assert.Equal("bozuk", File.ReadAllText(dosya));
        }
    }
}
