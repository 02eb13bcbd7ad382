/*
 * Defines the counselling-office sector: branding shown on the entry screen, then a Davranis table
 * that binds hooks to each entity. The hooks cover defaults, virtual fields, before and after save
 * and delete checks, list filters, detail panels and row colours, and most of them pass the record
 * and app on to ClinicHelpers or DdArayuz. Reports, documents, pages, a startup loader, demo data
 * and tests are registered at the end. EkranSenaryolari builds screen scenarios from live data,
 * and each one that depends on a row is yielded only when that row exists. DefaultUzmanId gives
 * every uzman_id-style field the current user's specialist id, or null when there is none.
 */
using CY.Veri;
using CY.Arayuz;

namespace DanisanDefteri;

/// <summary>
/// DanışanDefteri — Diyetisyen & psikolog ofisleri için danışan dosyası,
/// seans/görüşme takvimi, periyodik ölçümler, diyet listesi oluşturma
/// (şablondan ölçekleme) ve şifreli seans notu.
/// </summary>
public sealed class DanisanDefteriSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each GirisMaddeleri entry joins a short key and a caption with a pipe, the same key style as
    /// Ikon.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "DanışanDefteri",
        AsciiAd = "DanisanDefteri",
        UrunKodu = "DD",
        Sektor = "Diyetisyen ve Psikolog Danışmanlık Ofisleri",
        Slogan = "Danışan dosyası, seans, diyet listesi ve şifreli notlar tek yerde",
        Renk = "#0f766e",
        Ikon = "kalp",
        Surum = "1.0.0",
        GirisMaddeleri =
        [
            "kilit|AES-256 şifreli seans notu; yalnız yazan uzman okur, 72 saatte kilitlenir",
            "takvim|Uzman sütunlu takvim, geç iptal politikası ve paket seans düşümü",
            "yemek|BMH / TDEE hesaplı, şablondan ölçeklenen ve onaylı diyet listesi",
            "liste|PHQ-9 / GAD-7 otomatik puanlama, risk uyarısı ve puan seyri",
            "kalkan|Sürümlü KVKK onamları ve e-SMM'e hazır tahsilat listesi",
        ],
    };

    public override string GirisBasligi => "Danışan dosyası, seans, diyet listesi ve şifreli notlar tek yerde.";
    public override string FirmaEtiketi => "Ofis";
    public override string FirmaOrnegi => "Örn. Denge Beslenme ve Psikolojik Danışmanlık";
    public override string DemoFirmaAdi => "Denge Beslenme ve Psikolojik Danışmanlık";

    /// <summary>
    /// Hooks registered here do not run now; their lambdas run later for each record, so they read
    /// permissions and settings through app at that moment.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // ===== Uzman =====
        d.DetayEk("uzman", (k, app) => DdArayuz.UzmanOzeti(k, app));

        // ===== Danışan =====
        d.Sanal("danisan", "yas", (k, app) => ClinicHelpers.Yas(k["dogum_tarihi"]));
        // The method group is passed as is, so the default is computed for each new record and
        // stays empty when the user resolves to specialist id 0.
        d.Varsayilan("danisan", "sorumlu_uzman_id", DefaultUzmanId);
        d.Sanal("danisan", "kalan_seans", (k, app) => ClinicHelpers.DanisanKalanSeans(app, k.Id));
        d.Sanal("danisan", "bakiye", (k, app) =>
        {
            // Without read permission on tahsilat the balance becomes null, so it is hidden rather
            // than causing an error.
            if (!app.Kimlik.Izin("tahsilat", "oku")) return null;
            return ClinicHelpers.DanisanBakiye(app, k.Id);
        });
        d.Sanal("danisan", "risk", (k, app) => ClinicHelpers.DanisanRisk(app, k.Id));
        d.KaydetOnce("danisan", (k, eski, app, _) => ClinicHelpers.DanisanOnce(k, eski, app));
        d.DetayEk("danisan", (k, app) => DdArayuz.DanisanDetay(k, app));
        d.ListeKosul("danisan", ClinicHelpers.KosulDanisan);
        d.SatirRengi("danisan", (k, app) =>
            k.Metin("durum") is "ara_verdi" or "tamamlandi" ? "gri" : null);

        // ===== Onam kaydı =====
        d.Varsayilan("onam_kaydi", "metin_surumu", app => ClinicHelpers.OnamSurumu(app));
        // A consent counts as current (1) only when it is not withdrawn and its text version
        // equals today's OnamSurumu, so raising the version turns every older consent to 0.
        d.Sanal("onam_kaydi", "guncel",
            (k, app) => !k.Bool("geri_cekildi") && k.Metin("metin_surumu") == ClinicHelpers.OnamSurumu(app) ? 1 : 0);
        d.KaydetOnce("onam_kaydi", (k, eski, app, _) => ClinicHelpers.OnamOnce(k, eski, app));
        d.KaydetSonra("onam_kaydi", (k, eski, app, _) =>
        {
            // The current client's sharing is always refreshed; if the record was moved from
            // another client, that client is refreshed as well so neither keeps a stale state.
            ClinicHelpers.PaylasimYenile(app, k.Tam("danisan_id"));
            if (eski != null && eski.Tam("danisan_id") != k.Tam("danisan_id"))
                ClinicHelpers.PaylasimYenile(app, eski.Tam("danisan_id"));
        });
        d.SilSonra("onam_kaydi", (k, app) => ClinicHelpers.PaylasimYenile(app, k.Tam("danisan_id")));
        d.SatirRengi("onam_kaydi", (k, app) => k.Bool("geri_cekildi") ? "gri" : null);

        // ===== Anamnez (şifreli) =====
        d.Varsayilan("anamnez", "uzman_id", DefaultUzmanId);
        d.KaydetOnce("anamnez", (k, eski, app, _) => ClinicHelpers.AnamnezOnce(k, eski, app));
        // The encrypted form hook receives the entity name so SifreliForm can handle anamnez,
        // seans_notu and olcek_uygulama alike.
        d.FormOnce("anamnez", (k, app, id) => ClinicHelpers.SifreliForm(app, "anamnez", k, id));
        d.DetayEk("anamnez", (k, app) => DdArayuz.SifreliKart(app, "anamnez", k, "Şifreli psikolojik öykü"));
        d.ListeKosul("anamnez", app => ClinicHelpers.KosulKlinik(app));
        // Either a high risk screening or a self-harm flag is enough to mark the row red.
        d.SatirRengi("anamnez", (k, app) =>
            k.Metin("risk_taramasi") == "yuksek" || k.Bool("kendine_zarar_dusuncesi") ? "kirmizi" : null);

        // ===== Paket =====
        d.Varsayilan("hizmet", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
        d.Varsayilan("paket_satis", "uzman_id", DefaultUzmanId);
        d.KaydetOnce("paket_satis", (k, eski, app, _) => ClinicHelpers.PaketOnce(k, eski, app));
        d.SilOnce("paket_satis", (k, app) =>
        {
            // A package with any appointment deducted from it or any payment pointing at it cannot
            // be deleted, and the user is sent to change its status instead.
            if (app.Say("randevu", new Kosul { ["paket_satis_id"] = k.Id, ["paketten_dusuldu"] = 1 }) > 0
                || app.Say("tahsilat", new Kosul { ["paket_satis_id"] = k.Id }) > 0)
                throw new Hata("Seans düşülmüş ya da tahsilatı olan paket silinemez; durumunu \"İade edildi\" yapın.");
        });
        d.ListeKosul("paket_satis", app => ClinicHelpers.KosulKlinik(app));
        // The conditions are checked in order, so an expired package is red even with sessions
        // left; an active one with kalan_seans of 1 or 0 is yellow.
        d.SatirRengi("paket_satis", (k, app) =>
            k.Metin("durum") == "suresi_doldu" ? "kirmizi"
            : k.Metin("durum") == "aktif" && k.Tam("kalan_seans") <= 1 ? "sari"
            : k.Metin("durum") is "bitti" or "iade" ? "gri" : null);

        // ===== Takvim: randevu =====
        d.Varsayilan("randevu", "uzman_id", DefaultUzmanId);
        d.KaydetOnce("randevu", (r, eski, app, _) => ClinicHelpers.RandevuOnce(r, eski, app));
        d.KaydetSonra("randevu", (r, eski, app, _) => ClinicHelpers.RandevuSonra(r, eski, app));
        // Attended, no-show and late-cancel appointments are kept, since they carry a charge or a
        // deducted session.
        d.SilOnce("randevu", (r, app) =>
        {
            if (r.Metin("durum") is "geldi" or "gelmedi" or "gec_iptal")
                throw new Hata("Gerçekleşmiş ya da ücret tahakkuk etmiş randevu silinemez; durumunu düzeltin.");
        });
        d.SilSonra("randevu", (r, app) =>
        {
            // Only appointments linked to a package trigger a package refresh after delete.
            if (!r["paket_satis_id"].Bos()) ClinicHelpers.PaketYenile(app, r.Tam("paket_satis_id"));
        });
        d.SatirRengi("randevu", (k, app) => k.Metin("durum") switch
        {
            "gelmedi" => "kirmizi",
            "gec_iptal" => "sari",
            "iptal" or "ertelendi" => "gri",
            _ => null,
        });

        // ===== Ölçüm =====
        d.Varsayilan("olcum", "uzman_id", DefaultUzmanId);
        d.KaydetOnce("olcum", (k, eski, app, _) => ClinicHelpers.OlcumOnce(k, eski, app));
        // Same pattern as consent records: the new client's measurements are refreshed, and the
        // old client's too when danisan_id changed.
        d.KaydetSonra("olcum", (k, eski, app, _) =>
        {
            ClinicHelpers.OlcumYenile(app, k.Tam("danisan_id"));
            if (eski != null && eski.Tam("danisan_id") != k.Tam("danisan_id"))
                ClinicHelpers.OlcumYenile(app, eski.Tam("danisan_id"));
        });
        d.SilSonra("olcum", (k, app) => ClinicHelpers.OlcumYenile(app, k.Tam("danisan_id")));
        d.DetayEk("olcum", (k, app) => DdArayuz.OlcumDetay(k, app));
        d.ListeKosul("olcum", app => ClinicHelpers.KosulKlinik(app, true));

        // ===== Diyet planı (ölçekleme) =====
        d.Varsayilan("diyet_plani", "uzman_id", DefaultUzmanId);
        // This is the only before-save hook here that uses the fourth argument, passing the plan's
        // line items to DiyetOnce.
        d.KaydetOnce("diyet_plani", (k, eski, app, kalemler) => ClinicHelpers.DiyetOnce(k, eski, app, kalemler));
        // Running the calculation after save means a newly inserted plan already has an Id to work
        // from.
        d.KaydetSonra("diyet_plani", (k, eski, app, _) => ClinicHelpers.DiyetHesapla(app, k.Id));
        d.SilOnce("diyet_plani", (k, app) =>
        {
            // Statuses in OnayliPlan mark approved plans; these must be archived rather than
            // deleted.
            if (ClinicHelpers.OnayliPlan.Contains(k.Metin("durum")))
                throw new Hata("Onaylanmış plan silinemez; arşivleyin.");
        });
        // The extra SQL fragment widens the clinic filter so template plans (sablon_mu = 1) also
        // appear in the list.
        d.ListeKosul("diyet_plani", app => ClinicHelpers.KosulKlinik(app, true, " OR `sablon_mu` = 1"));
        // sapma_yuzde is read only when it holds a value, so missing data gives no colour; -25
        // becomes red and 18 gives none.
        d.SatirRengi("diyet_plani", (k, app) =>
            k.Metin("durum") == "arsiv" ? "gri"
            : k["sapma_yuzde"] is not null and not DBNull && Math.Abs(k.Ondalik("sapma_yuzde")) > 20m ? "kirmizi" : null);

        // ===== Seans notu (şifreli) =====
        d.Varsayilan("seans_notu", "uzman_id", DefaultUzmanId);
        d.KaydetOnce("seans_notu", (k, eski, app, _) => ClinicHelpers.NotOnce(k, eski, app));
        d.FormOnce("seans_notu", (k, app, id) => ClinicHelpers.SifreliForm(app, "seans_notu", k, id));
        d.DetayEk("seans_notu", (k, app) => DdArayuz.SifreliKart(app, "seans_notu", k, "Not içeriği"));
        d.SilOnce("seans_notu", (k, app) =>
        {
            // A note is protected once it is flagged kilitli or once NotSuresiDoldu reports its
            // time window over, even if the flag has not been set yet.
            if (k.Bool("kilitli") || ClinicHelpers.NotSuresiDoldu(k))
                throw new Hata("Kilitli seans notu silinemez (kayıt bütünlüğü).");
        });
        // Specialists see only notes whose yazar_id is their own user id; other roles get null,
        // which adds no condition.
        d.ListeKosul("seans_notu", app => app.Kimlik.Rol == "uzman"
            ? new Kosul { ["yazar_id"] = ClinicHelpers.KullaniciId(app) } : null);

        // ===== Ölçek uygulaması =====
        d.Varsayilan("olcek_uygulama", "uzman_id", DefaultUzmanId);
        d.KaydetOnce("olcek_uygulama", (k, eski, app, _) => ClinicHelpers.OlcekOnce(k, eski, app));
        // When either the client or the scale code changes, both the new pair and the old pair are
        // re-marked, so the latest-application flag stays correct on both sides.
        d.KaydetSonra("olcek_uygulama", (k, eski, app, _) =>
        {
            ClinicHelpers.OlcekSonIsaretle(app, k.Tam("danisan_id"), k.Metin("olcek_kodu"));
            if (eski != null && (eski.Tam("danisan_id") != k.Tam("danisan_id")
                                 || eski.Metin("olcek_kodu") != k.Metin("olcek_kodu")))
                ClinicHelpers.OlcekSonIsaretle(app, eski.Tam("danisan_id"), eski.Metin("olcek_kodu"));
        });
        d.SilSonra("olcek_uygulama", (k, app) =>
            ClinicHelpers.OlcekSonIsaretle(app, k.Tam("danisan_id"), k.Metin("olcek_kodu")));
        d.FormOnce("olcek_uygulama", (k, app, id) => ClinicHelpers.SifreliForm(app, "olcek_uygulama", k, id));
        d.DetayEk("olcek_uygulama", (k, app) => DdArayuz.OlcekDetay(k, app));
        d.ListeKosul("olcek_uygulama", app => ClinicHelpers.KosulKlinik(app, true));
        d.SatirRengi("olcek_uygulama", (k, app) =>
            k.Bool("risk_uyarisi") ? "kirmizi" : null);

        // ===== Tahsilat =====
        d.Varsayilan("tahsilat", "uzman_id", DefaultUzmanId);
        d.Varsayilan("tahsilat", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
        d.KaydetOnce("tahsilat", (k, eski, app, _) => ClinicHelpers.TahsilatOnce(k, eski, app));
        d.KaydetSonra("tahsilat", (k, eski, app, _) => ClinicHelpers.TahsilatSonra(k, eski, app));
        d.SilOnce("tahsilat", (k, app) =>
        {
            // A receipt already issued blocks deletion; the message asks for a reversing entry
            // instead.
            if (k.Metin("makbuz_durumu") == "kesildi")
                throw new Hata("e-SMM kesilmiş tahsilat silinemez; iade için ters (para iadesi) kayıt girin.");
        });
        d.SilSonra("tahsilat", (k, app) =>
        {
            if (!k["paket_satis_id"].Bos()) ClinicHelpers.PaketYenile(app, k.Tam("paket_satis_id"));
        });
        // Unlike session notes, payments are filtered by uzman_id through UzmanId, not by the
        // author's user id.
        d.ListeKosul("tahsilat", app => app.Kimlik.Rol == "uzman"
            ? new Kosul { ["uzman_id"] = ClinicHelpers.UzmanId(app) } : null);
        // Refund rows are grey before the receipt check, so a refund awaiting a receipt is still
        // grey.
        d.SatirRengi("tahsilat", (k, app) =>
            k.Bool("iade_mi") ? "gri"
            : k.Metin("makbuz_durumu") == "kesilecek" ? "sari" : null);

        // ===== Pano =====
        d.PanoOzel(6, app => DdArayuz.PanoBugun(app));
        d.PanoOzel(7, app => DdArayuz.PanoRisk(app));
        d.PanoOzel(8, app => DdArayuz.PanoKilitsiz(app));

        d.Rapor("paket-durum", DdRaporlar.Paket);
        d.Rapor("gelmeme-analizi", DdRaporlar.Gelmeme);
        d.Rapor("diyet-ilerleme", DdRaporlar.Ilerleme);
        d.Rapor("eksik-onam", DdRaporlar.Onam);

        // ===== Belgeler =====
        d.BelgeKosulu("diyet-listesi", (k, _) =>
            ClinicHelpers.OnayliPlan.Contains(k.Metin("durum")) || k.Bool("sablon_mu"));
        d.BelgeYaz("diyet-listesi", DdBelgeler.DiyetListesi);
        d.BelgeYaz("onam-formu", DdBelgeler.OnamFormu);

        d.Sayfa("takvim-masasi", TakvimMasasiSayfasi.Ciz);
        d.Sayfa("diyet-hazirla", DiyetHazirlaSayfasi.Render);
        d.Sayfa("olcek-uygula", OlcekUygulaSayfasi.Ciz);
        d.Sayfa("esmm-takip", EsmmTakipSayfasi.Render);

        d.Baslangic(ClinicHelpers.BesinPaketiYukle);
        d.Demo(DdDemo.Yukle);
        DdTestler.Kaydet(d);
    }

    /// <summary>
    /// The scenarios are yielded lazily, so every query below runs only while the caller enumerates
    /// them.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // This scenario needs no data and is always yielded, set to tomorrow's date on the
        // reminder tab.
        yield return new EkranSenaryosu("sayfa-takvim-masasi-hatirlatma", "s:takvim-masasi",
            new { tarih = Tr.TarihEkle(Tr.Bugun(), 1, "day"), sekme = "hatirlatma", durum = "hepsi" });
        // The newest non-template draft plan, found by id descending, feeds both the plan scenario
        // and the client scenario.
        var taslak = app.Listele("diyet_plani", new Kosul { ["durum"] = "taslak", ["sablon_mu"] = 0 },
            "id DESC", 1).FirstOrDefault();
        if (taslak != null)
            yield return new EkranSenaryosu("sayfa-diyet-hazirla-plan", "s:diyet-hazirla",
                new { plan = taslak.Id });
        var ikiGun = app.Listele("diyet_plani", new Kosul { ["yontem"] = "haftalik_menu" }, "id DESC", 1).FirstOrDefault();
        if (ikiGun != null)
            yield return new EkranSenaryosu("sayfa-diyet-hazirla-iki-gun", "s:diyet-hazirla",
                new { plan = ikiGun.Id });
        // With no draft, taslak is null and danisan falls to 0, so the client scenario is skipped.
        var danisan = taslak?.Tam("danisan_id") ?? 0;
        if (danisan != 0)
            yield return new EkranSenaryosu("sayfa-diyet-hazirla-danisan", "s:diyet-hazirla",
                new { danisan });
        // Ölçek uygulama (en çok uygulanan danışan)
        var olcekDanisan = app.Db.DegerTam("SELECT `danisan_id` FROM `olcek_uygulama` GROUP BY `danisan_id` ORDER BY COUNT(*) DESC LIMIT 1");
        if (olcekDanisan != 0)
            yield return new EkranSenaryosu("sayfa-olcek-uygula-danisan", "s:olcek-uygula",
                new { danisan = olcekDanisan, olcek = "phq9" });
        // On an empty payment table MIN returns NULL, and the Bos check then skips the period
        // scenario; otherwise the period runs from the first payment day to today.
        var esmmAralik = app.Db.Satir("SELECT MIN(`tarih`) AS bas FROM `tahsilat`");
        if (esmmAralik != null && !esmmAralik["bas"].Bos())
            yield return new EkranSenaryosu("sayfa-esmm-takip-donem", "s:esmm-takip",
                new { bas = ClinicHelpers.Gun(esmmAralik.Metin("bas")), bit = Tr.Bugun() });
    }

    // ===== Kurallar =====
    internal static object? DefaultUzmanId(Uygulama app)
    {
        // A specialist id of 0 means none was found, and null leaves the field empty instead of
        // storing 0.
        var u = ClinicHelpers.UzmanId(app);
        return u == 0 ? null : u;
    }
}
