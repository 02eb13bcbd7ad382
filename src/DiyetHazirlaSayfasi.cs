/*
 * Builds a WPF diet-planning page that has two modes, and Render chooses between them from the
 * page context. The plan-analysis mode loads one plan and its lines and lays them out as a grid of
 * meals by day. It totals energy and macros per day using only the "a" alternatives, and it offers
 * approve, publish and new-version actions that depend on the plan's status. The calculation mode
 * lists template plans until a client is picked. After that it shows BMR per formula, TDEE, and
 * target calories for each weekly goal, and it offers a form that creates a draft plan. To move
 * between modes, the page rewrites the context parameters "plan" or "danisan" and then calls
 * b.Yenile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CY.Veri;
using CY.Arayuz;

namespace DanisanDefteri
{
    public static class DiyetHazirlaSayfasi
    {
        /// <summary>
        /// Ids and PAL values are turned into strings with the invariant culture, so selection
        /// values and the "plan" parameter read back the same way in any user locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Pairs of BMR formula code and display name. The result table lists them in this order,
        /// the "mifflin" entry supplies the primary BMR, and the same list fills the formula
        /// selector in the new-plan form.
        /// </summary>
        private static readonly (string kod, string ad)[] Formuller =
        {
            ("mifflin", "Mifflin-St Jeor"), ("harris", "Harris-Benedict"), ("cihaz", "Analiz cihazı"),
        };

        /// <summary>
        /// A numeric "plan" parameter wins. Otherwise, when "v" is "diyet_plani" and the context Id
        /// is a long, that Id is used. A nonzero id opens the analysis and zero opens the
        /// calculator. Example: plan absent, v="diyet_plani" and Id=7 gives the analysis of plan 7.
        /// </summary>
        public static object Render(Uygulama app, SayfaBaglami b)
        {
            var plandan = ClinicHelpers.Metin(b.Al("plan"));
            long planId = Cevir.SayisalMi(plandan) ? Cevir.Tam(plandan) : 0L;
            if (planId == 0L && ClinicHelpers.Metin(b.Al("v")) == "diyet_plani" && b.Id is long e) planId = e;
            return planId != 0L ? PlanAnalizi(app, b, planId) : HesapVeYeniPlan(app, b);
        }

        // ============================================================
        // PLAN ANALİZİ
        // ============================================================
        private static object PlanAnalizi(Uygulama app, SayfaBaglami b, long planId)
        {
            var plan = app.Bul("diyet_plani", planId);
            // A missing plan and a plan without access show the same empty card, with a link back
            // to the diet preparation page.
            if (plan is null || !app.Motor.ErisimVar("diyet_plani", planId))
                return Ui.Kart(Ui.Bos("Plan bulunamadı ya da bu plana erişiminiz yok.", "yemek",
                    Ui.Buton("Diyet hazırlama", "ikincil", "yemek", () => Gezgin.Sayfa("diyet-hazirla"))));

            var kalemler = app.Kalemler("diyet_plani", planId);
            // The day columns are the distinct "gun" values other than "her_gun", sorted
            // ordinally. A line with no day or with "her_gun" belongs to every column. Example:
            // lines with gun "2", "1" and null give the columns ["1","2"], and the null line
            // appears in both.
            var sutunlar = kalemler.Select(k => k.MetinVeyaNull("gun") ?? "her_gun").Where(g => g != "her_gun")
                .Distinct().OrderBy(g => g, StringComparer.Ordinal).ToList();
            // When no line names a specific day, there is a single "her_gun" column, so every line
            // lands in it.
            if (sutunlar.Count == 0) sutunlar = new List<string> { "her_gun" };
            // Meals keep the order of ClinicHelpers.Ogun, and only meals that have at least one
            // line become rows.
            var ogunler = ClinicHelpers.Ogun.Where(o => kalemler.Any(k => k.Metin("ogun") == o.Kod)).ToList();

            // Keyed by column, so a line valid every day is added to each column's sums.
            var toplam = sutunlar.ToDictionary(g => g, _ => new double[4]); // kcal, protein, karb, yağ
            // Holds the total exchange count per exchange group across all columns. The summary
            // table later divides it by the column count to get a daily figure.
            var degisim = new Dictionary<string, double>();
            // Each food is fetched once per id. The cached value can be null, and the display then
            // falls back to "Besin" and the grouping to "yok".
            var besinler = new Dictionary<long, Kayit?>();
            foreach (var k in kalemler)
            {
                long bid = k.Tam("besin_id");
                if (!besinler.ContainsKey(bid)) besinler[bid] = app.Bul("besin", bid);
                // Only alternative "a" (or a line with no alternative) is counted, so the B or C
                // options of a meal never add to a day's totals or exchanges.
                if (GetAlternativeKey(k) == "a")
                {
                    foreach (var g in sutunlar)
                        if (GetDayKey(k) == "her_gun" || k.Metin("gun") == g)
                        {
                            var t = toplam[g];
                            t[0] += Cevir.Double(k["kcal"]);
                            t[1] += Cevir.Double(k["protein_g"]);
                            t[2] += Cevir.Double(k["karbonhidrat_g"]);
                            t[3] += Cevir.Double(k["yag_g"]);
                        }
                    string grup = besinler[bid]?.MetinVeyaNull("degisim_grubu") ?? "yok";
                    // A line valid every day is multiplied by the column count, so after the
                    // division at the summary table it contributes its full count per day.
                    // Example: with 3 columns, an every-day line of 2 exchanges adds 6 and a
                    // day-"1" line of 1 adds 1, so the daily value is 7/3 ≈ 2.3.
                    if (grup != "yok") degisim[grup] = (degisim.TryGetValue(grup, out var d) ? d : 0) + Cevir.Double(k["degisim_sayisi"]) * (GetDayKey(k) == "her_gun" ? sutunlar.Count : 1);
                }
            }

            double hedef = Cevir.Double(plan["hedef_kcal"]);
            // A null or DBNull deviation stays null, so the card shows no deviation text and
            // SapmaRengi receives null.
            double? sapma = plan["sapma_yuzde"] is null or DBNull ? null : Cevir.Double(plan["sapma_yuzde"]);
            // Each macro is compared with its stored target. A zero target gives no percentage and
            // a grey tone (see ComputeDeviation).
            var (sp, sps) = ComputeDeviation(Cevir.Double(plan["ort_protein_g"]), Cevir.Double(plan["hedef_protein_g"]));
            var (sk, skk) = ComputeDeviation(Cevir.Double(plan["ort_karbonhidrat_g"]), Cevir.Double(plan["hedef_karbonhidrat_g"]));
            var (sy, syk) = ComputeDeviation(Cevir.Double(plan["ort_yag_g"]), Cevir.Double(plan["hedef_yag_g"]));

            var ozet = Ui.Dikey(16,
                Ui.Izgara(new[]
                {
                    Ui.Istatistik("Hedef kalori", FormatNumber(hedef) + " kcal", "hedef", "mavi",
                        Cevir.Bos(plan["bmh_kcal"]) ? null : "BMH " + FormatNumber(plan["bmh_kcal"]) + " · TDEE " + FormatNumber(plan["tdee_kcal"]), null),
                    Ui.Istatistik("Günlük ortalama", FormatNumber(plan["gunluk_ort_kcal"]) + " kcal", "simsek", ClinicHelpers.SapmaRengi(sapma), DeviationText(sapma), null),
                    Ui.Istatistik("Protein", FormatNumber(plan["ort_protein_g"]) + " / " + FormatNumber(plan["hedef_protein_g"]) + " g", "spor", sps, DeviationText(sp), null),
                    Ui.Istatistik("Karbonhidrat", FormatNumber(plan["ort_karbonhidrat_g"]) + " / " + FormatNumber(plan["hedef_karbonhidrat_g"]) + " g", "bugday", skk, DeviationText(sk), null),
                    Ui.Istatistik("Yağ", FormatNumber(plan["ort_yag_g"]) + " / " + FormatNumber(plan["hedef_yag_g"]) + " g", "damla", syk, DeviationText(sy), null),
                }, 5, 16, 170));

            // The warning text also decides whether the justified-approval checkbox and reason
            // field appear, and the allergen list decides whether the allergy checkbox appears.
            var (uyari, alerjenler) = ClinicHelpers.DiyetUyarilari(app, plan, kalemler);
            if (uyari is not null)
                ozet.Children.Add(Ui.Uyari(uyari + " Onay için gerekçe yazılması gerekir.", "hata"));
            if (alerjenler.Count > 0) ozet.Children.Add(Ui.Uyari(
                "Danışanın alerji / intoleransına uyan besinler: " + string.Join(", ", alerjenler) + ". Satırlar kırmızı işaretlidir.", "hata"));
            if (kalemler.Count == 0)
                ozet.Children.Add(Ui.Uyari("Planda henüz öğün satırı yok. \"Satırları düzenle\" ile besin ekleyin; kalori satırda canlı hesaplanır.", "bilgi"));

            var sutunlarTablo = new List<TabloSutunu> { new("Öğün") };
            // Headers come from GunAdlari. An unknown key, for example "her_gun" if the map lacks
            // it, is shown as it is.
            sutunlarTablo.AddRange(sutunlar.Select(g => new TabloSutunu(ClinicHelpers.GunAdlari.TryGetValue(g, out var gad) ? gad : g, false, "*", 200, true)));

            var satirlar = new List<object[]>();
            foreach (var o in ogunler)
            {
                var cells = new List<object> { Ui.Kalin(o.Ad) };
                // If a meal has any non-A option, letters are shown on every line of that meal,
                // including A. Otherwise the lone A letter is hidden.
                bool harfGoster = kalemler.Any(x => x.Metin("ogun") == o.Kod && GetAlternativeKey(x) != "a");
                foreach (var g in sutunlar)
                {
                    var panel = new StackPanel();
                    // Uses the same day matching as the totals, but lists every alternative, not
                    // only A.
                    foreach (var k in kalemler.Where(k => k.Metin("ogun") == o.Kod && (GetDayKey(k) == "her_gun" || k.Metin("gun") == g)))
                    {
                        // The id is always in the cache after the loop above. The stored value may
                        // still be null.
                        var besin = besinler.TryGetValue(k.Tam("besin_id"), out var bb) ? bb : null;
                        string alt = GetAlternativeKey(k).ToUpperInvariant();
                        var ust = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 1, 0, 3) };
                        // Lines flagged "alerji" use the danger brush for both the name and the
                        // detail run.
                        ust.SetResourceReference(TextBlock.ForegroundProperty, k.Bool("alerji") ? "DangerBrush" : "TextBrush");
                        if (alt != "A" || harfGoster)
                            ust.Inlines.Add(new Run(alt + " ") { FontWeight = FontWeights.Bold });
                        // The line's own measure name wins when it is non-empty. Otherwise the
                        // food's measure name is used.
                        ust.Inlines.Add(new Run((besin?.Metin("ad") ?? "Besin") + " — " + ClinicHelpers.OlcuMetni(k.Ondalik("miktar"), k.Metin("olcu_adi").Length > 0 ? k.Metin("olcu_adi") : besin?.Metin("olcu_adi"))));
                        var alt2 = new Run(" (" + Tr.SayiKisa(k["gram"], 4) + " g · " + k.Tam("kcal").ToString(Inv) + " kcal)" + (k.Bool("alerji") ? " · alerjen" : ""));
                        alt2.SetResourceReference(TextElement.ForegroundProperty, k.Bool("alerji") ? "DangerBrush" : "MutedBrush");
                        ust.Inlines.Add(alt2);
                        // Non-A options are dimmed so the main choice stands out.
                        if (alt != "A") ust.Opacity = .85;
                        panel.Children.Add(ust);
                    }
                    // A day with no lines for this meal shows a dash instead of an empty panel.
                    cells.Add(panel.Children.Count > 0 ? panel : Ui.Yazi("—", true, 13, false, true));
                }
                satirlar.Add(cells.ToArray());
            }
            // The totals row is added only when there are meal rows. Its percentage is null when
            // the target is 0. Example: target 1800 and a column total of 1980 gives +10.
            if (satirlar.Count > 0)
            {
                var gun = new List<object> { Ui.Kalin("Günlük (A seçenekleri)") };
                foreach (var g in sutunlar)
                {
                    var t = toplam[g];
                    double? fark = hedef > 0 ? (t[0] - hedef) / hedef * 100 : null;
                    var rozet = Ui.Rozet(Tr.SayiBicim(Cevir.DoubleOndalik(t[0]), 0) + " kcal", ClinicHelpers.SapmaRengi(fark));
                    rozet.HorizontalAlignment = HorizontalAlignment.Left;
                    var kart = Ui.Dikey(4, rozet,
                        Ui.Yazi("P " + Tr.SayiBicim(Cevir.DoubleOndalik(t[1]), 0) + " · K " + Tr.SayiBicim(Cevir.DoubleOndalik(t[2]), 0) + " · Y " + Tr.SayiBicim(Cevir.DoubleOndalik(t[3]), 0) + " g", true, 11.5, false, true));
                    gun.Add(kart);
                }
                satirlar.Add(gun.ToArray());
            }

            // The card header shows the plan version and a status badge from the plan's choice
            // field.
            ozet.Children.Add(Ui.Kart(Ui.Tablo(sutunlarTablo, satirlar, null, null, "Öğün satırı yok.", true, null, true),
                "Gün × öğün planı", Ui.Yatay(6, Ui.Rozet("Versiyon " + plan.Tam("versiyon").ToString(Inv), "gri"), Ui.SecimRozeti(app, "diyet_plani", "durum", plan["durum"]))));

            if (degisim.Count > 0)
                ozet.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Değişim grubu"), new TabloSutunu("Günlük değişim", Sagdan: true) },
                    degisim.Select(kv => new object[] { ClinicHelpers.Degisim.TryGetValue(kv.Key, out var gad) ? gad : kv.Key, Tr.SayiKisa(Cevir.DoubleOndalik(kv.Value / sutunlar.Count), 1) }),
                    bosMetni: "Kayıt bulunamadı."), "Değişim (exchange) özeti"));

            // This approved-state flag controls the new-version button and hint, the action card
            // title and the A4 print action.
            bool onayli = ClinicHelpers.OnayliPlan.Contains(plan.Metin("durum"));
            var eylem = Ui.Dikey(10);
            // Approval actions exist only for drafts that have lines.
            if (plan.Metin("durum") == "taslak" && kalemler.Count > 0)
            {
                CheckBox? gerekceli = null, alerjiOnay = null;
                MetinAlani? gerekce = null;
                if (uyari is not null)
                {
                    eylem.Children.Add(gerekceli = new CheckBox { Content = new TextBlock { Text = "Düşük kalori için gerekçeli onay veriyorum", TextWrapping = TextWrapping.Wrap } });
                    eylem.Children.Add(gerekce = Ui.Metin("Gerekçe (zorunlu)", null, "ör. hekim kontrolünde kısa süreli düşük enerji planı", false, null));
                }
                if (alerjenler.Count > 0)
                {
                    eylem.Children.Add(alerjiOnay = new CheckBox { Content = new TextBlock { Text = "Alerji uyarısını gördüm, besinler kontrol edildi", TextWrapping = TextWrapping.Wrap } });
                }
                // Writes only the changed fields. The status is "yayinlandi" when publishing and
                // "onayli" otherwise. The justification and allergy fields are set only when their
                // checkboxes exist and are ticked. Duyur and Yenile run whether or not the save
                // succeeded; only the success notice depends on Dene.
                Action<bool> onayla = yayinla =>
                {
                    if (DdArayuz.Dene(app, () =>
                    {
                        var ust = new Kayit { ["durum"] = yayinla ? "yayinlandi" : "onayli" };
                        if (gerekceli?.IsChecked == true) { ust["gerekceli_onay"] = 1; ust["onay_gerekcesi"] = ClinicHelpers.Metin(gerekce?.Deger); }
                        if (alerjiOnay?.IsChecked == true) ust["alerji_onay"] = 1;
                        app.Kaydet("diyet_plani", ust, planId);
                    })) app.Bildir("basari", yayinla ? "Plan onaylandı ve danışana verildi olarak işaretlendi. A4 listeyi yazdırabilirsiniz." : "Plan onaylandı.");
                    KayitIslemleri.Duyur("diyet_plani", planId);
                    b.Yenile();
                };
                eylem.Children.Add(Ui.Yatay(8, Ui.Buton("Onayla", "ikincil", "onay", () => onayla(false)), Ui.Buton("Onayla ve danışana ver", "ana", "gonder", () => onayla(true))));
            }
            else if (plan.Metin("durum") == "onayli")
                eylem.Children.Add(Ui.Buton("Danışana verildi olarak işaretle", "ana", "gonder", () =>
                {
                    if (DdArayuz.Dene(app, () => app.Kaydet("diyet_plani", new Kayit { ["durum"] = "yayinlandi" }, planId)))
                        app.Bildir("basari", "Plan onaylandı ve danışana verildi olarak işaretlendi. A4 listeyi yazdırabilirsiniz.");
                    KayitIslemleri.Duyur("diyet_plani", planId);
                    b.Yenile();
                }));
            if (onayli)
            {
                eylem.Children.Add(Ui.Ipucu("Onaylanmış planın satırları değiştirilemez. Değişiklik için yeni versiyon açın; bu plan arşive alınır."));
                // On failure Dene returns false and the page stays as it is. On success the
                // parameters are replaced so the page reopens on the new draft version.
                eylem.Children.Add(Ui.Buton("Yeni versiyon oluştur", "ikincil", "kopyala", () =>
                {
                    long yeni = 0;
                    if (!DdArayuz.Dene(app, () => yeni = ClinicHelpers.YeniVersiyon(app, planId))) return;
                    app.Bildir("basari", "Yeni versiyon taslak olarak açıldı; önceki plan arşivlendi.");
                    KayitIslemleri.Duyur("diyet_plani", 0L);
                    b.Parametreler.Clear();
                    b.Parametreler["plan"] = yeni.ToString(Inv);
                    b.Yenile();
                }));
            }
            if (eylem.Children.Count > 0)
            {
                // Only buttons that are direct children are left-aligned. The two approval buttons
                // sit inside a horizontal row and are not affected.
                foreach (var btn in eylem.Children.OfType<Button>())
                    btn.HorizontalAlignment = HorizontalAlignment.Left;
                // The approver line appears only when an approval date is stored.
                var onayKaydi = !Cevir.Bos(plan["onay_tarihi"])
                    ? Ui.Yazi("Onay: " + app.KullaniciAdi(plan.Tam("onaylayan_id")) + " · " + Tr.TarihSaatBicim(plan["onay_tarihi"]), true, 11.5)
                    : null;
                ozet.Children.Add(Ui.Kart(eylem, onayli ? "Yayın ve versiyon" : "Uzman onayı", onayKaydi));
            }
            ozet.Children.Add(Ui.Ipucu("Günlük toplamlarda alternatif öğünlerin yalnızca A seçeneği sayılır. Sapma rengi: ±%10 yeşil, ±%20 sarı, üstü kırmızı. Değerler besin kartlarındaki 100 g bilgilerinden hesaplanır."));

            // A template shows its template name. Any other plan shows the client's display name.
            string sahip = plan.Bool("sablon_mu") ? "Şablon: " + plan.Metin("sablon_adi") : app.GorunumAdi("danisan", plan.Tam("danisan_id"));
            var sayfa = new SayfaIcerigi(ozet, "Diyet planı " + plan.Metin("no"))
            {
                AltBaslik = sahip + " · " + app.Goster("diyet_plani", "plan_turu", plan["plan_turu"]),
            };
            sayfa.Aksiyonlar.Add(Ui.Buton("Kayıt", "hayalet", "belge", () => Gezgin.Ac("diyet_plani", planId)));
            // Lines can be edited only while the plan is a draft, and the page refreshes only when
            // Duzenle returns true.
            if (plan.Metin("durum") == "taslak")
                sayfa.Aksiyonlar.Add(Ui.Buton("Satırları düzenle", "ikincil", "duzenle", () =>
                {
                    if (Gezgin.Duzenle("diyet_plani", planId)) b.Yenile();
                }));
            // Printing is offered for approved plans and for templates.
            if (onayli || plan.Bool("sablon_mu"))
                sayfa.Aksiyonlar.Add(Ui.Buton("A4 diyet listesi", "ana", "yazdir", () => Gezgin.Yazdir("diyet_plani", planId, "diyet-listesi")));
            return sayfa;
        }

        /// <summary>
        /// A missing day counts as "her_gun", that is, valid for every column.
        /// </summary>
        private static string GetDayKey(Kayit k) => k.MetinVeyaNull("gun") ?? "her_gun";

        /// <summary>
        /// A missing alternative counts as lowercase "a". The display upper-cases it.
        /// </summary>
        private static string GetAlternativeKey(Kayit k) => k.MetinVeyaNull("alternatif") ?? "a";

        /// <summary>
        /// A zero target returns (null, "gri") and skips the division. Otherwise the deviation is a
        /// percentage of the target. Example: actual 90 and target 100 give -10.
        /// </summary>
        private static (double?, string) ComputeDeviation(double gercek, double hedefG)
        {
            if (hedefG == 0) return (null, "gri");
            double sapma = (gercek - hedefG) / hedefG * 100;
            return (sapma, ClinicHelpers.SapmaRengi(sapma));
        }

        /// <summary>
        /// A null deviation gives null text, so the stat card shows no second line.
        /// </summary>
        private static string? DeviationText(double? s) => s is null ? null : "%" + ClinicHelpers.Isaretli(s.Value, 0) + " hedeften";

        private static string FormatNumber(object x) => Tr.SayiBicim(Cevir.Ondalik(x), 0);

        // ============================================================
        // HESAP VE YENİ PLAN
        // ============================================================
        private static object HesapVeYeniPlan(Uygulama app, SayfaBaglami b)
        {
            // These are the lower and upper bounds of the target-calorie input in the new-plan
            // form.
            const int minimum = 600, maksimum = 6000;
            string danisandan = ClinicHelpers.Metin(b.Al("danisan"));
            long secili = Cevir.SayisalMi(danisandan) ? Cevir.Tam(danisandan) : 0L;
            // A client the user may not access is treated as no selection, which leads to the
            // template list.
            if (secili != 0 && !app.Motor.ErisimVar("danisan", secili)) secili = 0;

            // Clears every parameter and keeps only "danisan" when a value is given, so an empty
            // selection returns to the template list.
            void Reload(string? d)
            {
                b.Parametreler.Clear();
                if (!string.IsNullOrEmpty(d)) b.Parametreler["danisan"] = d;
                b.Yenile();
            }

            // Clients are filtered in the query by status and access condition, then filtered in
            // memory to those whose service areas include "diyet". Option values are invariant id
            // strings, matching the preselected secili string.
            var secim = Ui.Secim(null, app.Listele("danisan",
                    (new Kosul { ["durum"] = new[] { "aktif", "on_gorusme" } }) + app.Motor.ErisimKosulu("danisan"), "ad_soyad ASC")
                .Where(d => ClinicHelpers.Coklu(d["hizmet_alani"]).Contains("diyet"))
                .Select(d => new SecimOgesi(d.Id.ToString(Inv), d.Metin("ad_soyad") + " (" + d.Metin("dosya_no") + ")"))
                .ToList(), secili == 0 ? null : secili.ToString(Inv), "Danışan seçin…");
            secim.Width = 320;
            // Changing the selection reloads immediately. The Hesapla button does the same reload.
            secim.Degisti += (_, _) => Reload(secim.SeciliDeger);
            var secimSatiri = Ui.Yatay(10, secim, Ui.Buton("Hesapla", "ikincil", "hesap", () => Reload(secim.SeciliDeger)));

            // Non-archived templates ordered by target calories. The template table and the form's
            // template selector both use this list.
            var sablonlar = app.Listele("diyet_plani", new Kosul { ["sablon_mu"] = 1, ["durum !="] = "arsiv" }, "hedef_kcal ASC");
            var icerik = Ui.Dikey(16, Ui.Kart(secimSatiri));

            if (secili == 0)
            {
                // The line count of each template comes from its own COUNT query.
                var tablo = sablonlar.Select(s => new object[]
                {
                    Ui.Baglanti(s.Metin("sablon_adi"), () => Gezgin.Sayfa("diyet-hazirla", new { plan = s.Id })),
                    app.Goster("diyet_plani", "plan_turu", s["plan_turu"]),
                    Tr.SayiBicim(s["gunluk_ort_kcal"], 0) + " kcal",
                    app.Db.DegerTam("SELECT COUNT(*) FROM `diyet_kalem` WHERE `diyet_plani_id` = ?", s.Id).ToString(Inv),
                }).ToList();
                icerik.Children.Add(Ui.Uyari("Danışan seçin: son ölçüm ve anamnezden bazal metabolizma, günlük enerji harcaması ve hedef kalori hesaplanır; şablonu hedef kaloriye ölçekleyerek 1-2 dakikada kişiye özel liste hazırlanır.", "bilgi"));
                var yeni = Ui.Buton("Yeni şablon", "hayalet", "ekle", () =>
                {
                    if (Gezgin.YeniKayit("diyet_plani", new { sablon_mu = 1 }) is not null) b.Yenile();
                });
                icerik.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Şablon", Genis: "2*"), new TabloSutunu("Tür"), new TabloSutunu("Günlük ortalama", Sagdan: true), new TabloSutunu("Satır", Sagdan: true) },
                    tablo, null, i =>
                    {
                        // Row index i maps to sablonlar[i] because the table rows were built from
                        // that list in the same order.
                        Gezgin.Sayfa("diyet-hazirla", new { plan = sablonlar[i].Id });
                    }, "Henüz şablon yok. Diyet planları › Yeni ile \"Şablon plan\" işaretli bir plan oluşturun.", false), "Şablon planlar", yeni));
                return new SayfaIcerigi(icerik);
            }

            var p = ClinicHelpers.DiyetParametresi(app, secili);
            var danisan = p.Danisan;
            // An activity level missing from the Pal map falls back to 1.375.
            double pal = ClinicHelpers.Pal.TryGetValue(p.Aktivite, out double palG) ? palG : 1.375;
            var ozetSatir = new List<(string, object)>
            {
                ("Yaş / cinsiyet", (p.Yas?.ToString(Inv) ?? "—") + " · " + (p.Cinsiyet == "erkek" ? "Erkek" : "Kadın")),
                ("Son ölçüm", p.Olcum is null ? (object)Ui.Rozet("Ölçüm yok", "kirmizi") : Tr.SayiBicim(Cevir.DoubleOndalik(p.Kilo.GetValueOrDefault()), 1) + " kg · " + Tr.SayiBicim(Cevir.DoubleOndalik(p.Boy.GetValueOrDefault()), 1) + " cm · " + Tr.TarihBicim(p.Olcum["tarih"])),
            };
            // BMI is shown only when weight and height are both positive, with height in cm
            // converted to metres. Example: 70 kg and 175 cm give 70/3.0625 ≈ 22.9, and an ideal
            // range of about 56.7 to 76.3 kg.
            if (p.Kilo is > 0 && p.Boy is > 0)
            {
                double bki = p.Kilo.Value / Math.Pow(p.Boy.Value / 100, 2);
                ozetSatir.Add(("BKİ", Ui.Yatay(6, Ui.Yazi(Tr.SayiBicim(Cevir.DoubleOndalik(bki), 1)), Ui.SecimRozeti(app, "olcum", "bki_sinifi", ClinicHelpers.BkiSinifi(bki)))));
                ozetSatir.Add(("İdeal kilo aralığı", Tr.SayiBicim(Cevir.DoubleOndalik(18.5 * Math.Pow(p.Boy.Value / 100, 2)), 1) + " – " + Tr.SayiBicim(Cevir.DoubleOndalik(24.9 * Math.Pow(p.Boy.Value / 100, 2)), 1) + " kg"));
            }
            ozetSatir.Add(("Hedef kilo", p.HedefKilo is > 0 ? Tr.SayiBicim(Cevir.DoubleOndalik(p.HedefKilo.Value), 1) + " kg" : "—"));
            ozetSatir.Add(("Aktivite (PAL)", (ClinicHelpers.Aktivite.TryGetValue(p.Aktivite, out var palAd) ? palAd : p.Aktivite) + " · " + Tr.SayiKisa(Cevir.DoubleOndalik(pal), 3)));
            if (p.Alerjiler.Count > 0)
            {
                var rozetler = new WrapPanel();
                foreach (var a in p.Alerjiler)
                {
                    var rz = Ui.Rozet(ClinicHelpers.Alerjen.TryGetValue(a, out var ad) ? ad : a, "kirmizi");
                    rz.Margin = new Thickness(0, 0, 6, 4);
                    rozetler.Children.Add(rz);
                }
                ozetSatir.Add(("Alerji / intolerans", rozetler));
            }
            else ozetSatir.Add(("Alerji / intolerans", "Yok"));
            // Any value other than "yok" is shown. "gebe" reads as pregnant and every other value
            // as breastfeeding.
            if (p.Gebelik != "yok") ozetSatir.Add(("Gebelik / emzirme", Ui.Rozet(p.Gebelik == "gebe" ? "Gebe" : "Emziriyor", "turuncu")));
            if (p.Anamnez is null) ozetSatir.Add(("Anamnez", Ui.Rozet("Diyet anamnezi yok · varsayılan aktivite kullanıldı", "sari")));

            var formuller = new List<object[]>();
            double? bmh = null;
            foreach (var (kod, formulAd) in Formuller)
            {
                double? deger = ClinicHelpers.Bmh(kod, p);
                // The Mifflin result is the primary BMR; the line after this loop falls back to the
                // device value only when Mifflin gives nothing positive.
                if (kod == "mifflin") bmh = deger;
                // Each row shows BMR and BMR × PAL, or dashes when the formula gives no positive
                // value.
                formuller.Add(new object[]
                {
                    formulAd,
                    deger is > 0 ? Tr.SayiBicim(Cevir.DoubleOndalik(deger.Value), 0) + " kcal" : "—",
                    deger is > 0 ? Tr.SayiBicim(Cevir.DoubleOndalik(deger.Value * pal), 0) + " kcal" : "—",
                });
            }
            bmh = bmh is > 0 ? bmh : ClinicHelpers.Bmh("cihaz", p);

            // Targets below this limit are flagged: 1500 for "erkek" and 1200 otherwise.
            int altSinir = p.Cinsiyet == "erkek" ? 1500 : 1200;
            var hedefTablo = new List<object[]>();
            int? onerilen = null;
            // The weekly goals are in kg. With no positive BMR the loop stops at once, the table
            // stays empty and the missing-data warning is shown instead.
            foreach (double fark in new[] { -1.0, -0.75, -0.5, -0.25, 0, 0.25, 0.5 })
            {
                if (bmh is not > 0) break;
                int hedef = ClinicHelpers.HedefKcal(bmh.Value * pal, fark);
                // The -0.5 kg goal supplies the default target for the form.
                if (fark == -0.5) onerilen = hedef;
                var notlar = new WrapPanel();
                void Rozet(string yazi, string renk) { var rz = Ui.Rozet(yazi, renk); rz.Margin = new Thickness(0, 0, 6, 2); notlar.Children.Add(rz); }
                // A row can collect several flags. "Uygun" is added only when none applied.
                if (hedef < bmh) Rozet("BMH altında", "kirmizi");
                if (hedef < altSinir) Rozet(altSinir.ToString(Inv) + " kcal altında", "kirmizi");
                if (fark < 0 && p.Gebelik != "yok") Rozet("Gebelik/emzirmede uygun değil", "turuncu");
                if (notlar.Children.Count == 0) Rozet("Uygun", "yesil");
                // The daily-difference column is only a display value: fark × 7700 / 7, rounded.
                // Example: -0.5 gives -550 kcal and -0.25 gives -275. The target itself comes from
                // HedefKcal.
                hedefTablo.Add(new object[] { ClinicHelpers.Isaretli(fark, 2) + " kg", ClinicHelpers.Isaretli(ClinicHelpers.Yuvarla(fark * 7700.0 / 7, 0), 0) + " kcal", Ui.Kalin(Tr.SayiBicim(hedef, 0) + " kcal"), notlar });
            }
            // During pregnancy or breastfeeding the suggested target becomes the maintenance row
            // (fark 0), consistent with the form defaults "0" and "gebelik_emzirme".
            if (p.Gebelik != "yok" && bmh is > 0) onerilen = ClinicHelpers.HedefKcal(bmh.Value * pal, 0);

            var hesapGovde = Ui.Dikey(12,
                Ui.Tablo(new[] { new TabloSutunu("Formül"), new TabloSutunu("BMH", Sagdan: true), new TabloSutunu("TDEE (× PAL)", Sagdan: true) },
                    formuller));
            hesapGovde.Children.Add(hedefTablo.Count > 0
                ? Ui.Tablo(new[] { new TabloSutunu("Haftalık hedef"), new TabloSutunu("Günlük fark", Sagdan: true), new TabloSutunu("Hedef kalori", Sagdan: true), new TabloSutunu("", Genis: "*") },
                    hedefTablo)
                : Ui.Uyari("Kilo, boy ve doğum tarihi olmadan BMH hesaplanamaz.", "uyari"));
            var olcumEkle = Ui.Buton("Ölçüm ekle", "hayalet", "ekle", () =>
            {
                // Opens a new measurement for this client and refreshes only when a record was
                // created.
                if (Gezgin.YeniKayit("olcum", new { danisan_id = secili }) is not null) b.Yenile();
            });
            icerik.Children.Add(Ui.Izgara(new UIElement[]
            {
                Ui.Kart(Ui.TanimListesi(ozetSatir.Select(x => new System.Collections.Generic.KeyValuePair<string, object>(x.Item1, x.Item2)), 1), danisan.Metin("ad_soyad").Length > 0 ? danisan.Metin("ad_soyad") : "Danışan", olcumEkle),
                Ui.Kart(hesapGovde, "Enerji hesabı"),
            }, 2, 16, 420));

            var sablonSecim = Ui.Secim("Şablon (boşsa boş plan)", sablonlar.Select(s => new SecimOgesi(s.Id.ToString(Inv), s.Metin("sablon_adi") + " · " + Tr.SayiBicim(s["gunluk_ort_kcal"], 0) + " kcal")).ToList(), null, "Boş plan");
            // Option values are invariant PAL strings. The preselection works only when pal's
            // string equals one of them.
            var palSecim = Ui.Secim("Aktivite katsayısı (PAL)", ClinicHelpers.Pal.Select(kv => new SecimOgesi(kv.Value.ToString(Inv), ClinicHelpers.Aktivite[kv.Key] + " · " + Tr.SayiKisa(Cevir.DoubleOndalik(kv.Value), 3))).ToList(), pal.ToString(Inv));
            var turSecim = Ui.Secim("Plan türü", app.Varlik("diyet_plani").Alan("plan_turu").Secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value)).ToList(),
                p.Gebelik == "yok" ? "kilo_verme" : "gebelik_emzirme");
            var formulSecim = Ui.Secim("BMH formülü", Formuller.Select(f => new SecimOgesi(f.kod, f.ad)).ToList(), "mifflin");
            var haftalikSecim = Ui.Secim("Haftalık hedef", new[]
            {
                new SecimOgesi("-1", "-1 kg"), new SecimOgesi("-0.75", "-0,75 kg"), new SecimOgesi("-0.5", "-0,5 kg"),
                new SecimOgesi("-0.25", "-0,25 kg"), new SecimOgesi("0", "Koruma"), new SecimOgesi("0.25", "+0,25 kg"), new SecimOgesi("0.5", "+0,5 kg"),
            }, p.Gebelik != "yok" ? "0" : "-0.5");
            // Prefilled with the suggested target (null when BMR is unknown) and bounded to
            // 600–6000.
            var hedefKcal = Ui.Sayi("Hedef kalori (kcal)", onerilen, 0, "kcal", false, null, null, minimum, maksimum);
            var basla = Ui.Buton("Taslak plan oluştur", "ana", "ekle", () =>
            {
                // A non-numeric template selection means a blank plan. A non-numeric PAL becomes 0
                // and is stored as null. The weekly goal defaults to -0.5, a non-positive target
                // is stored as null, and the check-up date is 14 days after today.
                long sablonId = Cevir.SayisalMi(sablonSecim.SeciliDeger) ? Cevir.Tam(sablonSecim.SeciliDeger) : 0L;
                decimal secilenPal = Cevir.SayisalMi(palSecim.SeciliDeger) ? Cevir.Ondalik(palSecim.SeciliDeger) : 0;
                var ust = new Kayit
                {
                    ["danisan_id"] = secili, ["plan_turu"] = turSecim.SeciliDeger ?? "kilo_verme",
                    ["bmh_formulu"] = formulSecim.SeciliDeger ?? "mifflin", ["pal"] = secilenPal != 0 ? secilenPal : null,
                    ["haftalik_hedef_kg"] = Cevir.SayisalMi(haftalikSecim.SeciliDeger) ? Cevir.Ondalik(haftalikSecim.SeciliDeger) : (-0.5m),
                    ["hedef_kcal"] = hedefKcal.Deger is > 0 ? (long)hedefKcal.Deger : null,
                    ["baslangic"] = Tr.Bugun(), ["kontrol_tarihi"] = Tr.TarihEkle(Tr.Bugun(), 14, "day"),
                };
                long id = 0;
                // The template path hands the header to SablondanPlan. The blank path saves a
                // draft with an empty line list and opens the line editor. Both paths return early
                // on failure; otherwise they point "plan" at the new id.
                if (sablonId != 0)
                {
                    if (!DdArayuz.Dene(app, () => id = ClinicHelpers.SablondanPlan(app, sablonId, ust))) return;
                    app.Bildir("basari", "Şablon hedef kaloriye ölçeklenerek taslak plan oluşturuldu. Kontrol edip onaylayın.");
                    KayitIslemleri.Duyur("diyet_plani", 0L);
                }
                else
                {
                    ust["durum"] = "taslak";
                    if (!DdArayuz.Dene(app, () => id = app.Kaydet("diyet_plani", ust, null, new List<Kayit>()))) return;
                    app.Bildir("basari", "Boş taslak plan açıldı; öğün satırlarını ekleyin.");
                    KayitIslemleri.Duyur("diyet_plani", 0L);
                    Gezgin.Duzenle("diyet_plani", id);
                }
                b.Parametreler.Clear();
                b.Parametreler["plan"] = id.ToString(Inv);
                b.Yenile();
            });
            basla.HorizontalAlignment = HorizontalAlignment.Left;
            icerik.Children.Add(Ui.Kart(Ui.Dikey(12, Ui.Form(new[]
            {
                (sablonSecim, AlanGenisligi.Yarim), (hedefKcal, AlanGenisligi.Yarim), (turSecim, AlanGenisligi.Yarim),
                (formulSecim, AlanGenisligi.Yarim), (palSecim, AlanGenisligi.Yarim), (haftalikSecim, AlanGenisligi.Yarim),
            }), Ui.Ipucu("Şablon seçilirse porsiyonlar hedef kalori ÷ şablonun günlük ortalaması katsayısıyla ölçeklenir ve 0,5 ölçüye yuvarlanır. Plan daima taslak açılır; uzman onayı olmadan yazdırılamaz."), basla), "Yeni diyet planı"));

            // Shows the client's 10 newest plans by id.
            var planlar = app.Listele("diyet_plani", new Kosul { ["danisan_id"] = secili }, "id DESC", 10);
            // Inside this lambda p is the plan row, not the parameter bundle declared above.
            var satirlar = planlar.Select(p => new object[]
            {
                p.Metin("no"), "v" + p.Tam("versiyon").ToString(Inv), Tr.TarihBicim(p["baslangic"]),
                Tr.SayiBicim(p["hedef_kcal"], 0), Tr.SayiBicim(p["gunluk_ort_kcal"], 0),
                p["sapma_yuzde"] is null or DBNull ? "—" : Ui.Rozet("%" + ClinicHelpers.Isaretli(p.Ondalik("sapma_yuzde"), 1), ClinicHelpers.SapmaRengi(Cevir.Double(p["sapma_yuzde"])), true),
                Ui.SecimRozeti(app, "diyet_plani", "durum", p["durum"]),
            }).ToList();
            icerik.Children.Add(Ui.Kart(Ui.Tablo(new[]
            {
                new TabloSutunu("Plan"), new TabloSutunu("Versiyon"), new TabloSutunu("Başlangıç"),
                new TabloSutunu("Hedef kcal", Sagdan: true, Genis: "*"), new TabloSutunu("Ortalama kcal", Sagdan: true, Genis: "*"), new TabloSutunu("Sapma"), new TabloSutunu("Durum"),
            }, satirlar, null, i =>
            {
                // Row index i maps to planlar[i] because the rows were built from that list in
                // order.
                Gezgin.Sayfa("diyet-hazirla", new { plan = planlar[i].Id });
            }, "Bu danışan için plan yok.", true, null, true), "Danışanın planları"));
            return new SayfaIcerigi(icerik) { AltBaslik = danisan.Metin("ad_soyad") };
        }
    }
}
