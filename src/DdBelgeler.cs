/*
 * Builds two client-facing documents through a BelgeYazici: a meal-plan sheet for a diet plan
 * record and a consent or information form. Both read fields from a Kayit and look up related
 * records through Uygulama. Free text is escaped with K before it reaches the writer. Each
 * document ends with a note and a signature block. DiyetListesi groups plan items by day, meal and
 * alternative letter, while OnamFormu picks a fixed text by consent type and fills in the firm
 * name and cancellation hours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Belge;
using CY.Veri;

namespace DanisanDefteri;

/// <summary>Danışana verilen belgeler.</summary>
public static class DdBelgeler
{
    /// <summary>
    /// Invariant culture keeps the version number and cancellation hours free of locale-specific
    /// digit grouping.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Null becomes an empty string before escaping, so callers can pass possibly-null lookup
    /// results straight in.
    /// </summary>
    private static string K(string s) => BelgeBicim.Kacis(s ?? string.Empty);

    /// <summary>Planlı beslenme listesi (öğün tablosu).</summary>
    public static void DiyetListesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // All plan items are loaded once, and every later day and meal loop filters this same
        // in-memory list.
        var kalemler = app.Kalemler("diyet_plani", kayit.Id);
        // Collects the distinct named days in ordinal order. Items without a day count as
        // "her_gun" and are left out here, because they are shown under every day.
        var gunler = kalemler.Select(k => k.MetinVeyaNull("gun") ?? "her_gun").Where(g => g != "her_gun").Distinct().OrderBy(g => g, StringComparer.Ordinal).ToList();
        // When no item names a day, one pass with "her_gun" produces a single daily table instead
        // of per-day tables.
        if (gunler.Count == 0) gunler = new() { "her_gun" };
        // The expert and client lookups are skipped when their id is empty, leaving null. A
        // template plan with no client then shows "Şablon: " plus the template name in the name
        // row.
        var uzman = !Cevir.Bos(kayit["uzman_id"]) ? app.Bul("uzman", kayit.Tam("uzman_id")) : null;
        var danisan = !Cevir.Bos(kayit["danisan_id"]) ? app.Bul("danisan", kayit.Tam("danisan_id")) : null;

        b.IkiSutun(sol =>
        {
            sol.Kutu("Danışan", k => k.TanimTablosu(
            new (string, string)[]
            {
                ("Ad soyad", K(danisan?.Metin("ad_soyad") ?? "Şablon: " + kayit.Metin("sablon_adi"))),
                ("Dosya no", K(danisan?.Metin("dosya_no") ?? "—")),
                ("Plan", K(kayit.Metin("no") + " · v" + kayit.Tam("versiyon").ToString(Inv) + " · " + app.Goster("diyet_plani", "plan_turu", kayit["plan_turu"]))),
                ("Başlangıç / kontrol", Tr.TarihBicim(kayit["baslangic"]) + " / " + Tr.TarihBicim(kayit["kontrol_tarihi"])),
            }));
        }, sag =>
        {
            sag.Kutu("Günlük hedefler", k => k.TanimTablosu(
            new (string, string)[]
            {
                ("Enerji", FormatWholeNumber(kayit["hedef_kcal"]) + " kcal (plan ortalaması " + FormatWholeNumber(kayit["gunluk_ort_kcal"]) + " kcal)"),
                ("Protein / karbonhidrat / yağ", FormatWholeNumber(kayit["ort_protein_g"]) + " / " + FormatWholeNumber(kayit["ort_karbonhidrat_g"]) + " / " + FormatWholeNumber(kayit["ort_yag_g"]) + " g"),
                ("Lif", FormatWholeNumber(kayit["ort_lif_g"]) + " g"),
                ("Su", Tr.SayiKisa(Cevir.Ondalik(kayit["su_hedefi_litre"]), 1) + " litre"),
            }));
        });

        // Caches food lookups by besin_id, null results included, so each food is fetched at most
        // once across all days and meals.
        var yemekCache = new Dictionary<long, Kayit?>();
        foreach (var gun in gunler)
        {
            var satirlar = new List<(string, string)>();
            foreach (var (ad, etiket) in ClinicHelpers.Ogun)
            {
                // Keyed by the uppercased alternative letter. Ordinal sorting lists group A before
                // group B.
                var hucre = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
                foreach (var k in kalemler)
                {
                    if (k.Metin("ogun") != ad) continue;
                    var kalemGunu = k.MetinVeyaNull("gun") ?? "her_gun";
                    // Day-less items pass for every day, and day-specific items pass only for
                    // their own day. Example: with days "pzt" and "sal", an item with gun "pzt"
                    // lands only in the "pzt" box, while an item with no gun lands in both.
                    if (kalemGunu != "her_gun" && k.Metin("gun") != gun) continue;
                    // The assignment expression stores the fetched record in the cache and also
                    // yields it as the value.
                    var yemek = yemekCache.TryGetValue(k.Tam("besin_id"), out var y) ? y : (yemekCache[k.Tam("besin_id")] = app.Bul("besin", k.Tam("besin_id")));
                    // Items without an alternative letter fall into group "A".
                    var harf = (k.MetinVeyaNull("alternatif") ?? "a").ToUpperInvariant();
                    if (!hucre.TryGetValue(harf, out var yemekler)) { hucre[harf] = yemekler = new(); }
                    // The item's own measure name wins, and the food's default measure is the
                    // fallback.
                    var olcu = k.Metin("olcu_adi").Length > 0 ? k.Metin("olcu_adi") : yemek?.Metin("olcu_adi");
                    yemekler.Add(K(ClinicHelpers.OlcuMetni(k.Ondalik("miktar"), olcu) + " " + Tr.TrKucuk(yemek?.Metin("ad") ?? string.Empty)) + " (" + Tr.SayiKisa(k["gram"], 4) + " g)");
                }
                // Meals with no matching items for this day are left out of the table entirely.
                if (hucre.Count == 0) continue;
                // The "**X seçeneği:**" label appears only when a meal has two or more alternative
                // groups. A single group prints just its comma-separated foods, and the groups are
                // separated by line breaks.
                var metin = string.Join("\n", hucre.Select(kv => (hucre.Count > 1 ? "**" + kv.Key + " seçeneği:** " : string.Empty) + string.Join(", ", kv.Value)));
                satirlar.Add((etiket, metin));
            }
            // Unknown day codes fall back to the raw code as the box title.
            var baslik = gun == "her_gun" ? "Günlük beslenme planı" : (ClinicHelpers.GunAdlari.TryGetValue(gun, out var g) ? g : gun);
            // This is reached, for example, when the plan has no items at all, giving one
            // "her_gun" box with a placeholder line.
            if (satirlar.Count == 0) { b.Kutu(baslik, new[] { "Öğün satırı yok." }); continue; }
            b.Kutu(baslik, k => k.TanimTablosu(satirlar));
        }

        if (ClinicHelpers.Metin(kayit["genel_oneriler"]).Length > 0)
            b.Kutu("Genel öneriler", k => k.Paragraf(K(kayit.Metin("genel_oneriler"))));

        // The draft warning is appended unless the plan's durum is listed in OnayliPlan.
        b.Not("Alternatifli öğünlerde seçeneklerden yalnızca birini tüketiniz. Liste kişiye özeldir; başkasıyla paylaşmayınız. Sağlık durumunuzda değişiklik olursa uzmanınıza bilgi veriniz."
            + (ClinicHelpers.OnayliPlan.Contains(kayit.Metin("durum")) ? string.Empty : " **ŞABLON / TASLAK — danışana verilmeden önce uzman onayı gereklidir.**"));
        // The approval timestamp appears under the expert signature only when onay_tarihi is set.
        b.Imzalar(new Imza("Danışan", danisan?.Metin("ad_soyad"), null), new Imza("Uzman", ClinicHelpers.UzmanAdi(uzman), !Cevir.Bos(kayit["onay_tarihi"]) ? "Onay: " + Tr.TarihSaatBicim(kayit["onay_tarihi"]) : null));
    }

    /// <summary>
    /// Formats with zero decimals through Tr.SayiBicim, after converting the field value with
    /// Cevir.Ondalik.
    /// </summary>
    internal static string FormatWholeNumber(object x) => Tr.SayiBicim(Cevir.Ondalik(x), 0);

    /// <summary>Onam / aydınlatma belgesi.</summary>
    public static void OnamFormu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // A missing client yields an empty Kayit, so the later Metin calls still have a record to
        // read.
        var danisan = app.Bul("danisan", kayit.Tam("danisan_id")) ?? new Kayit();
        // The firm setting is used when it is non-empty; otherwise the application definition's
        // name is used.
        var firma = app.Ayar("firma_adi") is { Length: > 0 } fa ? fa : app.Tanim.Ad;
        // The cancellation window in hours comes from the sector setting, with 24 passed as the
        // default.
        var iptalSaat = Cevir.Tam(app.SektorAyar("iptal_suresi_saat", 24)).ToString(Inv);
        // Consent texts are keyed by tur. The firm name and cancellation hours are inserted when
        // the dictionary is built.
        var metinler = new Dictionary<string, string>
        {
            ["kvkk_aydinlatma"] = firma + " olarak veri sorumlusu sıfatıyla; kimlik, iletişim, sağlık (ölçüm, beslenme ve psikolojik öykü, seans notları) ve finans verilerinizi danışmanlık hizmetinin planlanması, sunulması, randevu ve ödeme süreçlerinin yürütülmesi ile yasal yükümlülüklerin yerine getirilmesi amaçlarıyla, 6698 sayılı Kişisel Verilerin Korunması Kanunu'nun 5. ve 6. maddelerindeki hukuki sebeplere dayanarak işlemekteyiz. Verileriniz yurt içinde, ofis sistemlerinde saklanır; kanunen yetkili kurumlar dışında üçüncü kişilere aktarılmaz. Kanun'un 11. maddesi kapsamındaki haklarınız için yazılı olarak başvurabilirsiniz; başvurunuz en geç 30 gün içinde sonuçlandırılır.",
            ["acik_riza_saglik"] = "Sağlık verilerimin (ölçüm, tahlil, beslenme ve psikolojik öykü, ölçek sonuçları, seans notları) danışmanlık hizmetinin yürütülmesi amacıyla " + firma + " tarafından işlenmesine açık rıza veriyorum. Bu rızayı dilediğim zaman geri çekebileceğimi; geri çekmenin geçmişe dönük işlemleri etkilemeyeceğini biliyorum.",
            ["hizmet_sozlesmesi"] = "Danışmanlık hizmetinin kapsamı, seans süresi ve ücretleri hakkında bilgilendirildim. Randevuya " + iptalSaat + " saatten az kala yapılan iptallerde ve randevuya gelinmemesi halinde hizmet listesindeki oranda ücret tahakkuk edeceğini, paketli hizmette ilgili seansın paketten düşüleceğini kabul ediyorum. Görüşmelerde paylaşılan bilgilerin gizli tutulacağını; ancak kendime ya da başkasına ciddi zarar riski bulunması ve yasal zorunluluk hallerinde gizliliğin sınırlı olabileceğini biliyorum.",
            ["online_mesafeli"] = "Online görüşme hizmetinin uzaktan iletişim araçlarıyla sunulacağını, bağlantı güvenliği için görüşmeye uygun ve kişisel bir ortamdan katılmam gerektiğini, 6502 sayılı Kanun ve Mesafeli Sözleşmeler Yönetmeliği kapsamında ön bilgilendirmenin tarafıma yapıldığını kabul ediyorum.",
            ["veli_onami"] = "Velisi / vasisi bulunduğum 18 yaşından küçük danışanın danışmanlık hizmeti almasına, sağlık verilerinin bu amaçla işlenmesine ve hizmet koşullarına onay veriyorum.",
            ["uzman_paylasim"] = "Birimde birlikte hizmet aldığım uzmanlar arasında yalnızca özet bilgilerin (hedef, ölçümler, ölçek toplam puanları, randevular) paylaşılmasına onay veriyorum. Seans notlarının hiçbir durumda paylaşılmayacağı tarafıma bildirildi.",
            ["ticari_ileti"] = firma + " tarafından kampanya, duyuru ve bilgilendirme amaçlı ticari elektronik ileti gönderilmesine onay veriyorum. Bu onayı dilediğim zaman ücretsiz olarak geri alabilirim.",
        };
        var tur = kayit.Metin("tur");
        var satirlar = new List<(string, string)>
        {
            ("Danışan", K(danisan.Metin("ad_soyad") + " · " + danisan.Metin("dosya_no"))),
        };
        // The guardian row is added only for guardian consent, and the TCKN part only when one is
        // recorded.
        if (tur == "veli_onami") satirlar.Add(("Veli / vasi", K(danisan.Metin("veli_ad_soyad") + (danisan.Metin("veli_tckn").Length > 0 ? " · TCKN " + danisan.Metin("veli_tckn") : string.Empty))));
        satirlar.Add(("Onam no / metin sürümü", K(kayit.Metin("no") + " · " + kayit.Metin("metin_surumu"))));
        satirlar.Add(("Onay zamanı / yöntemi", Tr.TarihSaatBicim(kayit["onay_tarihi"]) + " · " + app.Goster("onam_kaydi", "onay_yontemi", kayit["onay_yontemi"])));
        // The withdrawal row is added only when the consent is flagged as withdrawn.
        if (kayit.Bool("geri_cekildi")) satirlar.Add(("Geri çekildi", Tr.TarihSaatBicim(kayit["geri_cekilme_tarihi"])));

        // An unknown tur gets the generic title "Onam".
        b.Kutu(ClinicHelpers.OnamTurleri.TryGetValue(tur, out var tad) ? tad : "Onam", k => k.TanimTablosu(satirlar));
        // An unknown tur also gets an empty text paragraph.
        b.Kutu("Metin", k => k.Paragraf(K(metinler.TryGetValue(tur, out var m) ? m : string.Empty)));
        b.Not("Bu form genel bir şablondur; işletmenin aydınlatma ve rıza metinleri hukuk danışmanıyla gözden geçirilmelidir. Metin sürümü değiştiğinde yeni sürümle onay alınır.");
        var veliMi = tur == "veli_onami";
        // For guardian consent the signer is the guardian instead of the client. Both signature
        // lines carry an "İmza:" caption.
        b.Imzalar(new Imza(veliMi ? "Veli / vasi" : "Danışan", veliMi ? danisan.Metin("veli_ad_soyad") : danisan.Metin("ad_soyad"), "İmza:"),
                  new Imza("Kaydeden", app.KullaniciAdi(kayit.Tam("kaydeden_id")), "İmza:"));
    }
}
