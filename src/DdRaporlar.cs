/*
 * Builds four report pages: prepaid package tracking, the no-show rate per specialist over the
 * last 90 days, weight progress per client, and consent tracking. Each public method first calls
 * Yetki and, if the user may not view the report, returns that warning element in place of the
 * report. Otherwise it queries rows through app.Listele or app.Db, builds one array of cells per
 * table row while adding up totals, and returns a vertical stack of summary tiles and table cards.
 * Only Onam uses the page context, to refresh the page after a consent record is saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace DanisanDefteri;

/// <summary>Role göre kısıtlı rapor sayfaları: paket takibi, gelmeme oranı, ilerleme ve onam izleme.</summary>
public static class DdRaporlar
{
    /// <summary>
    /// Counts and day numbers are formatted with the invariant culture, so their digits do not
    /// depend on the user's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns null when access is allowed. An administrator always passes, and anyone else needs a
    /// role that is in the list. A null role is compared as an empty string, so a non-administrator
    /// without a role is denied. Callers return any non-null result directly as the page.
    /// </summary>
    static UIElement Yetki(Uygulama app, string[] roller) =>
        !app.Kimlik.Yonetici && !roller.Contains(app.Kimlik.Rol ?? "") ? Ui.Uyari("Bu raporu görüntüleme yetkiniz yok.") : null;

    // ===== Paket takibi =====
    /// <summary>Paket satışları: kalan seans, geçerlilik tarihi, kalan borç ve ertelenmiş gelir.</summary>
    public static object Paket(Uygulama app, SayfaBaglami b)
    {
        var y = Yetki(app, new[] { "uzman", "sekreter", "mali_musavir" }); if (y != null) return y;
        // Only packages in these three states are listed, and the access condition from app.Motor
        // is added to narrow the rows to those this user may see. Sorting by expiry date puts the
        // packages that end soonest first.
        var kosul = new Kosul { ["durum"] = new[] { "aktif", "donduruldu", "suresi_doldu" } } + app.Motor.ErisimKosulu("paket_satis");
        var satirlar = app.Listele("paket_satis", kosul, "gecerlilik_bitis ASC");
        var tablo = new List<object[]>();
        decimal ertelenmisToplam = 0, alacak = 0;
        var bugun = Tr.Bugun();
        foreach (var p in satirlar)
        {
            var birim = p.Ondalik("birim_seans_fiyati");
            // Deferred revenue is the remaining sessions times the unit session price. For
            // example, 4 sessions left at 250 gives 1000.
            var ertelenmis = p.Tam("kalan_seans") * birim;
            ertelenmisToplam += ertelenmis; alacak += p.Ondalik("kalan_borc");
            // Gives the days from today until expiry, or null when there is no end date. With
            // null, both comparisons below are false, so the plain date branch is used.
            int? gun = Cevir.Bos(p["gecerlilik_bitis"]) ? null : ClinicHelpers.GunFarki(bugun, p["gecerlilik_bitis"]);
            var seans = p.Tam("kalan_seans").ToString(Inv) + " / " + p.Tam("seans_sayisi").ToString(Inv);
            // The id is copied to a local so that the link's lambda captures this row's package.
            var id = p.Id;
            // One or fewer remaining sessions get a right-aligned "bitiyor" badge. For expiry, a
            // negative day count gets a red "süresi doldu" badge, 0 to 7 days gets a yellow badge
            // with the day count, and anything later shows just the date.
            tablo.Add(new object[]
            {
                Ui.Baglanti(p.Metin("no"), () => Gezgin.Ac("paket_satis", id)), app.GorunumAdi("danisan", p.Tam("danisan_id")),
                app.GorunumAdi("hizmet", p.Tam("hizmet_id")),
                p.Tam("kalan_seans") > 1 ? seans : Sag(Ui.Yatay(6, Ui.Yazi(seans, false, 13), Ui.Rozet("bitiyor", "turuncu"))),
                gun < 0 ? Ui.Yatay(6, Ui.Yazi(Tr.TarihBicim(p["gecerlilik_bitis"])), Ui.Rozet("süresi doldu", "kirmizi")) :
                    gun <= 7 ? Ui.Yatay(6, Ui.Yazi(Tr.TarihBicim(p["gecerlilik_bitis"])), Ui.Rozet(gun.Value.ToString(Inv) + " gün", "sari")) : Tr.TarihBicim(p["gecerlilik_bitis"]),
                Tr.ParaBicim(p["kalan_borc"]), Tr.ParaBicim(ertelenmis),
            });
        }
        // "Açık paket" counts the listed rows. The receivable tile turns red whenever the summed
        // debt is above zero.
        var ozet = Ui.Izgara(new[]
        {
            Ui.Istatistik("Açık paket", tablo.Count.ToString(Inv), "takvim", "mor"),
            Ui.Istatistik("Ertelenmiş gelir", Tr.ParaBicim(ertelenmisToplam), "hesap", "turuncu", "Kalan seans × birim seans fiyatı"),
            Ui.Istatistik("Paket alacağı", Tr.ParaBicim(alacak), "cuzdan", alacak > 0 ? "kirmizi" : "yesil"),
        });
        // The seven columns follow the same order as the cells in each row above.
        var tbl = Ui.Tablo(new[]
        {
            new TabloSutunu("Paket"), new TabloSutunu("Danışan", false, "1.4*"), new TabloSutunu("Hizmet", false, "1.6*"),
            new TabloSutunu("Kalan seans", true), new TabloSutunu("Geçerlilik"), new TabloSutunu("Kalan borç", true), new TabloSutunu("Ertelenmiş gelir", true),
        }, tablo, null, null, "Açık paket yok.", true);
        return Ui.Dikey(16, ozet, Ui.Kart(tbl));
    }

    /// <summary>
    /// Sets right alignment on the element itself and returns the same element, so the call can be
    /// used inline.
    /// </summary>
    static FrameworkElement Sag(FrameworkElement e) { e.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; return e; }

    // ===== Gelmeme oranı (son 90 gün) =====
    /// <summary>Uzmana göre gelmeme oranı. Hatırlatma göndermek bu oranı düşürür.</summary>
    public static object Gelmeme(Uygulama app, SayfaBaglami b)
    {
        var y = Yetki(app, new[] { "uzman", "sekreter" }); if (y != null) return y;
        // The window runs from midnight 90 days ago up to the current moment, so future
        // appointments are left out.
        var baslangic = Tr.TarihEkle(Tr.Bugun(), -90) + " 00:00:00";
        var sql = "SELECT `uzman_id`, `durum`, COUNT(*) AS `adet` FROM `randevu` WHERE `baslangic` >= ? AND `baslangic` < ?";
        var parametreler = new List<object> { baslangic, Tr.Simdi() };
        // A specialist sees only their own appointments. The id is added as the parameter for the
        // extra placeholder.
        if (app.Kimlik.Rol == "uzman") { sql += " AND `uzman_id` = ?"; parametreler.Add(ClinicHelpers.UzmanId(app)); }
        // Grouping by specialist and status makes each result row one count.
        var liste = app.Db.Satirlar(sql + " GROUP BY `uzman_id`, `durum`", parametreler.ToArray());
        // Maps each specialist id to a dictionary of status to count.
        var uzmanlar = new Dictionary<long, Dictionary<string, long>>();
        foreach (var r in liste)
        {
            var u = r.Tam("uzman_id");
            if (!uzmanlar.TryGetValue(u, out var sayac)) uzmanlar[u] = sayac = new Dictionary<string, long>();
            sayac[r.Metin("durum")] = r.Tam("adet");
        }
        var tablo = new List<object[]>(); var grafik = new List<(string, double)>();
        foreach (var (uzmanId, sayac) in uzmanlar)
        {
            // A status with no rows counts as 0.
            long Al(string d) => sayac.TryGetValue(d, out var v) ? v : 0;
            // Appointments still "planlandi" or "onaylandi" inside the window were never marked
            // with an outcome, so they fill the unmarked column.
            var gelen = Al("geldi"); var gelmeyen = Al("gelmedi"); var gec = Al("gec_iptal"); var iptal = Al("iptal"); var bos = Al("planlandi") + Al("onaylandi");
            var sonuclanan = gelen + gelmeyen + gec;
            // The rate uses concluded appointments only, and plain cancellations are left out. For
            // example, 40 attended, 5 no-shows and 3 late cancels give 8/48×100 = 16.7, which is
            // above 15 and gets a red badge. When there are no concluded appointments the rate is
            // 0.
            var oran = sonuclanan > 0 ? ClinicHelpers.Yuvarla((decimal)(gelmeyen + gec) / sonuclanan * 100, 1) : 0;
            var ad = app.GorunumAdi("uzman", uzmanId);
            grafik.Add((ad, (double)oran));
            tablo.Add(new object[]
            {
                ad, gelen.ToString(Inv), gelmeyen.ToString(Inv), gec.ToString(Inv), iptal.ToString(Inv), bos.ToString(Inv),
                Sag(Ui.Rozet("%" + Tr.SayiKisa(oran, 4), oran > 15 ? "kirmizi" : oran > 8 ? "sari" : "yesil")),
            });
        }
        var icerik = new List<UIElement>
        {
            Ui.Uyari("Son 90 gün. Gelmeme oranı = (gelmedi + geç iptal) / (geldi + gelmedi + geç iptal). Hatırlatma göndermek bu oranı düşürür: Takvim masası › Yarının hatırlatmaları.", "bilgi"),
        };
        // The chart is added only when at least one specialist has appointments in the window.
        if (grafik.Count > 0) icerik.Add(Ui.Kart(Ui.CubukGrafik(grafik, "sayi"), "Gelmeme oranı (%)"));
        icerik.Add(Ui.Kart(Ui.Tablo(new[]
        {
            new TabloSutunu("Uzman", false, "2*"), new TabloSutunu("Geldi", true), new TabloSutunu("Gelmedi", true), new TabloSutunu("Geç iptal", true),
            new TabloSutunu("İptal", true), new TabloSutunu("İşaretlenmemiş", true), new TabloSutunu("Gelmeme oranı", true),
        }, tablo, null, null, "Bu dönemde randevu yok.", false)));
        return Ui.Dikey(16, icerik.ToArray());
    }

    // ===== Değişim trendi =====
    /// <summary>Danışan bazında kilo trendi: ilk ölçüm, son ölçüm, haftalık hız.</summary>
    public static object Ilerleme(Uygulama app, SayfaBaglami b)
    {
        var y = Yetki(app, new[] { "uzman" }); if (y != null) return y;
        // Lists clients in the "aktif" or "on_gorusme" state within the access condition, sorted
        // by name.
        var danisanlar = app.Listele("danisan", new Kosul { ["durum"] = new[] { "aktif", "on_gorusme" } } + app.Motor.ErisimKosulu("danisan"), "ad_soyad ASC");
        var tablo = new List<object[]>(); var takipli = new List<decimal>(); var eksik = 0;
        foreach (var d in danisanlar)
        {
            // Runs one query per client. Oldest rows come first, and id breaks ties on the same
            // date, so the first and last measurements are fixed.
            var olcumler = app.Db.Satirlar("SELECT `tarih`, `kilo_kg`, `bel_cm` FROM `olcum` WHERE `danisan_id` = ? AND `kilo_kg` IS NOT NULL ORDER BY `tarih` ASC, `id` ASC", d.Id);
            // Clients without any weight entry are skipped and do not appear in any count.
            if (olcumler.Count == 0) continue;
            var ilk = olcumler[0]; var son = olcumler[^1];
            // The floor of 1 day avoids dividing by zero when the first and last measurements
            // share a date.
            var gunSayisi = Math.Max(1, ClinicHelpers.GunFarki(ilk["tarih"], son["tarih"]));
            var degisim = son.Ondalik("kilo_kg") - ilk.Ondalik("kilo_kg");
            // The weekly rate is the change divided by the number of weeks. For example, −3 kg
            // over 42 days gives −3/6 = −0.5 kg per week. With a single measurement the rate is 0
            // and the table shows a dash.
            var haftalikHiz = olcumler.Count > 1 ? degisim / ((decimal)gunSayisi / 7) : 0;
            // Anamnezdeki hedef.
            var hedef = app.Db.Deger("SELECT `hedef_kilo` FROM `anamnez` WHERE `danisan_id` = ? AND `tur` = 'diyet' ORDER BY `tarih` DESC LIMIT 1", d.Id);
            // More than 14 days since the last measurement counts toward the missing tile and adds
            // a red badge to that row.
            var sonGun = ClinicHelpers.GunFarki(son["tarih"], Tr.Bugun());
            if (sonGun > 14) eksik++;
            // Only clients with at least two measurements feed the average change.
            if (olcumler.Count > 1) takipli.Add(degisim);
            var id = d.Id;
            tablo.Add(new object[]
            {
                Ui.Baglanti(d.Metin("ad_soyad"), () => Gezgin.Ac("danisan", id)),
                Tr.SayiBicim(ilk.Ondalik("kilo_kg"), 1), Tr.SayiBicim(son.Ondalik("kilo_kg"), 1),
                Ui.Rozet(ClinicHelpers.Isaretli(degisim, 1) + " kg", degisim < 0 ? "yesil" : degisim > 0 ? "turuncu" : "gri"),
                olcumler.Count > 1 ? ClinicHelpers.Isaretli(haftalikHiz, 2) : "—", hedef != null && hedef is not DBNull ? Tr.SayiBicim(Cevir.Ondalik(hedef), 1) : "—",
                sonGun > 14 ? (object)Ui.Yatay(6, Ui.Yazi(Tr.TarihBicim(son["tarih"])), Ui.Rozet(sonGun.ToString(Inv) + " gündür ölçüm yok", "kirmizi"))
                            : Tr.TarihBicim(son["tarih"]),
            });
        }
        // The average is taken over the tracked clients only. The tile is green only when that
        // average is negative.
        var ozet = Ui.Izgara(new[]
        {
            Ui.Istatistik("Ölçümü olan danışan", tablo.Count.ToString(Inv), "kullanicilar", "mavi"),
            Ui.Istatistik("Ortalama değişim", ClinicHelpers.Isaretli(takipli.Count > 0 ? takipli.Sum() / takipli.Count : 0, 1) + " kg", "olcu", takipli.Count > 0 && takipli.Sum() / takipli.Count < 0 ? "yesil" : "turuncu"),
            Ui.Istatistik("14+ gündür ölçümsüz", eksik.ToString(Inv), "uyari", eksik > 0 ? "kirmizi" : "yesil"),
        });
        var icerik = new List<UIElement> { ozet, Ui.Kart(Ui.Tablo(new[]
        {
            new TabloSutunu("Danışan", false, "1.6*"), new TabloSutunu("İlk kg", true), new TabloSutunu("Son kg", true), new TabloSutunu("Değişim"),
            new TabloSutunu("Haftalık hız (kg)", true), new TabloSutunu("Hedef kg", true), new TabloSutunu("Son ölçüm", false, "1.6*"),
        }, tablo, null, null, "Ölçüm kaydı olan aktif danışan yok.", true)) };
        return Ui.Dikey(16, icerik.ToArray());
    }

    // ===== Onam izleme =====
    /// <summary>Aktif danışanlardan imzalanmamış veya eski sürümle alınmış onamlar.</summary>
    public static object Onam(Uygulama app, SayfaBaglami b)
    {
        var y = Yetki(app, new[] { "uzman", "sekreter" }); if (y != null) return y;
        var tablo = new List<object[]>(); var sayac = new Dictionary<string, int>();
        // Decides whether each row gets the "Onam kaydet" button.
        var yaz = app.Kimlik.Izin("onam_kaydi", "yaz");
        // Unlike Ilerleme, clients in the "ara_verdi" state are included here as well.
        foreach (var d in app.Listele("danisan", new Kosul { ["durum"] = new[] { "aktif", "on_gorusme", "ara_verdi" } } + app.Motor.ErisimKosulu("danisan"), "ad_soyad ASC"))
        {
            // Returns pairs of consent type and reason. A reason of "eski" means the consent was
            // taken under an outdated version and gets a yellow badge, and any other reason gets a
            // red one.
            var eksikler = ClinicHelpers.EksikOnamlar(app, d);
            // Clients with nothing missing are left out of the table.
            if (eksikler.Count == 0) continue;
            var satir = new WrapPanel();
            foreach (var (t, neden) in eksikler)
            {
                // These two lines count each missing or outdated entry per consent type across all
                // clients.
                sayac[t] = sayac.TryGetValue(t, out var n) ? n : 0;
                sayac[t] = sayac[t] + 1;
                var rozet = Ui.Rozet(ClinicHelpers.OnamTurleri[t] + (neden == "eski" ? " (eski sürüm)" : ""), neden == "eski" ? "sari" : "kirmizi", true);
                rozet.Margin = new Thickness(0, 2, 6, 2);
                satir.Children.Add(rozet);
            }
            var id = d.Id;
            // The button opens a new consent form prefilled with this client's id, and the page
            // refreshes only when YeniKayit returns a record. Without write permission the cell is
            // null.
            tablo.Add(new object[]
            {
                Ui.Baglanti(d.Metin("dosya_no") + " · " + d.Metin("ad_soyad"), () => Gezgin.Ac("danisan", id)), Ui.SecimRozeti(app, "danisan", "durum", d["durum"]), satir,
                yaz ? Ui.Buton("Onam kaydet", "hayalet", "ekle", () => { if (Gezgin.YeniKayit("onam_kaydi", new { danisan_id = id }) != null) b.Yenile(); }) : null,
            });
        }
        // Shows a tile for each of these four fixed types in a four-column grid, with the count
        // from the counter or 0. A tile is red as soon as its type appears in the counter.
        var rozetler = Ui.DengeliIzgara(new[] { "kvkk_aydinlatma", "acik_riza_saglik", "hizmet_sozlesmesi", "veli_onami" }
            .Select(t => (UIElement)Ui.Istatistik(ClinicHelpers.OnamTurleri[t], (sayac.TryGetValue(t, out var n) ? n : 0).ToString(Inv), "kalkan", sayac.ContainsKey(t) ? "kirmizi" : "yesil", "eksik / eski sürüm")), 4);
        // The header shows the current consent text version from ClinicHelpers.OnamSurumu.
        return Ui.Dikey(16, Ui.Uyari("Güncel onam metni sürümü: " + ClinicHelpers.OnamSurumu(app) + ". Sürüm değişince eski sürümle alınan onamlar \"eski sürüm\" olarak listelenir (Ayarlar › Program ayarları › Güncel onam metni sürümü).", "bilgi"),
            rozetler,
            Ui.Kart(Ui.Tablo(new[]
            {
                new TabloSutunu("Danışan", false, "1.3*"), new TabloSutunu("Durum"), new TabloSutunu("Eksik / yenilenecek", false, "2*"), new TabloSutunu(""),
            }, tablo, null, null, "Tüm aktif danışanların onamları tam.", false)));
    }
}
