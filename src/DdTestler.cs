/*
 * Registers a set of behaviour tests on a `Davranis` object; each test receives an app, creates
 * its own clients, services and records through `app.Kaydet`, and reads the stored rows back with
 * `Bul` or `Satir`. Each test then checks the derived fields with `Dogrula`. Rejections are
 * checked with `HataBekle`, which passes only when the call throws `CY.Veri.Hata`. Tests that need
 * a particular role log in with `TestGiris` inside `RolIle`, which puts the earlier session user
 * back afterwards. Steps inside a test build on one another: later checks read counters and states
 * left by earlier saves, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace DanisanDefteri
{
    /// <summary>
    /// Defter kuralları için karar testleri: geç iptal ücreti, paketten seans düşümü,
    /// çakışma koruması, KDV/stopaj ayrıştırması, e-SMM kuralı, ölçek puanlaması,
    /// seans notu şifrelemesi ve diyet planı kuralları.
    /// Tarihler çalışma anına göre üretilir.
    /// </summary>
    public static class DdTestler
    {
        /// <summary>
        /// Invariant culture keeps date strings and numbers in messages formatted the same way
        /// whatever the machine's regional settings are.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns today shifted by `fark` days as a `yyyy-MM-dd` string; for example `Gun(-3)` is
        /// three days before today and `Gun(+210)` is 210 days ahead.
        /// </summary>
        private static string Gun(int fark) => CY.Veri.Saat.Bugun.AddDays(fark).ToString("yyyy-MM-dd", Inv);

        /// <summary>Test danışanı ekler ve KVKK aydınlatma onamını kaydeder.</summary>
        private static long TestDanisan(CY.Veri.Uygulama app, string ad, string tel, CY.Veri.Kayit ek = null)
        {
            // Takes the expert with the lowest id as the responsible expert, so at least one
            // expert row must already exist.
            long uzman = app.Db.DegerTam("SELECT `id` FROM `uzman` ORDER BY `id` LIMIT 1");
            // Fixed birth date 1990-01-01 and female sex; the diet test relies on these values
            // when it computes the Mifflin-St Jeor BMR by hand.
            var k = new CY.Veri.Kayit { ["ad_soyad"] = ad, ["telefon"] = tel, ["sorumlu_uzman_id"] = uzman,
                ["cinsiyet"] = "kadin", ["dogum_tarihi"] = "1990-01-01",
                ["hizmet_alani"] = "diyet,psikoloji", ["durum"] = "aktif" };
            // Extra fields from `ek` are merged into the defaults; the corporate and minor tests
            // pass billing type or a different birth date this way.
            k.Birlestir(ek);
            // Saves the client with the silent save option and keeps the new id for the consent
            // record and the return value.
            long id = app.Kaydet("danisan", k, null, null, CY.Veri.KaydetSecenek.SessizSecenek);
            // A KVKK information consent is stored for every test client, dated with the current
            // time.
            app.Kaydet("onam_kaydi", new CY.Veri.Kayit { ["danisan_id"] = id, ["tur"] = "kvkk_aydinlatma",
                ["onay_tarihi"] = CY.Veri.Tr.Simdi() }, null, null, CY.Veri.KaydetSecenek.SessizSecenek);
            return id;
        }

        /// <summary>
        /// Looks up a system user by e-mail and opens a session for that user, so the following
        /// saves run under that identity.
        /// </summary>
        private static CY.Veri.Kayit TestGiris(CY.Veri.Uygulama app, string eposta)
        {
            // A missing test user throws `CY.Veri.Hata` with the e-mail in the message instead of
            // continuing with a null row.
            var k = app.Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `eposta` = ?", eposta)
                    ?? throw new CY.Veri.Hata("Test kullanıcısı bulunamadı: " + eposta);
            app.Kimlik.OturumAc(k);
            return k;
        }

        /// <summary>
        /// Passes only if `fn` throws `CY.Veri.Hata`. Any other exception type escapes to the test
        /// runner, and a call that does not throw makes the test fail with `mesaj`.
        /// </summary>
        private static void HataBekle(CY.Veri.Uygulama app, System.Action fn, string mesaj)
        {
            try { fn(); }
            catch (CY.Veri.Hata) { return; }
            app.Dogrula(false, mesaj);
        }

        /// <summary>
        /// Runs `fn` and then logs the previously active user back in, even if `fn` throws.
        /// </summary>
        private static void RolIle(CY.Veri.Uygulama app, System.Action fn)
        {
            var onceki = app.Kimlik.Kullanici;
            // If no user was logged in beforehand, nothing is restored and the last login made
            // inside `fn` stays active.
            try { fn(); }
            finally { if (onceki != null) app.Kimlik.OturumAc(onceki); }
        }

        /// <summary>
        /// Strict comparison: with the default tolerance, 1111.11 against 1111.115 passes, but a
        /// difference of exactly 0.01 fails.
        /// </summary>
        private static bool Yakin(decimal a, decimal b, decimal tol = 0.01m) => Math.Abs(a - b) < tol;

        /// <summary>
        /// Adds each test to `d`; each lambda receives the app instance it runs against.
        /// </summary>
        public static void Kaydet(CY.Veri.Davranis d)
        {
            // Package scenario: a 4-session package priced 4000 gives a per-session price of 1000.
            // A late cancel is expected to charge 50% of that and use up one session, while a
            // no-show is expected to charge 100%.
            d.Test("Geç iptal politikası ücret tahakkuk ettirir ve paketten seans düşer; geri alınınca iade edilir",
                app =>
                {
                    // Same lowest-id expert as `TestDanisan` uses, so the client, package and
                    // appointment share one expert.
                    long uzman = app.Db.DegerTam("SELECT `id` FROM `uzman` ORDER BY `id` LIMIT 1");
                    long danisan = TestDanisan(app, "Test Geç İptal", "0599 100 00 01");
                    // Late-cancel rate 50 and no-show rate 100 are the percentages the later
                    // assertions turn into 500 and 1000.
                    long hizmet = app.Kaydet("hizmet", new CY.Veri.Kayit
                    {
                        ["ad"] = "Test 4 seans paketi", ["tur"] = "paket", ["seans_sayisi"] = 4,
                        ["gecerlilik_gun"] = 400, ["sure_dk"] = 50, ["fiyat"] = 4000,
                        ["gec_iptal_ucret_orani"] = 50, ["gelmeme_ucret_orani"] = 100
                    }, null);
                    long paket = app.Kaydet("paket_satis", new CY.Veri.Kayit
                    {
                        ["danisan_id"] = danisan, ["hizmet_id"] = hizmet, ["uzman_id"] = uzman,
                        ["satis_tarihi"] = CY.Veri.Tr.Bugun()
                    }, null);
                    // The sale row is read back to check the fields derived from the service: 4000
                    // / 4 sessions = 1000 per session.
                    var ps = app.Bul("paket_satis", paket);
                    app.Dogrula(ps.Tam("seans_sayisi") == 4 && Yakin(ps.Ondalik("birim_seans_fiyati"), 1000m),
                        "Paket 4 seans ve seans başı 1.000 ₺ olmalı, bulunan: "
                        + ps.Metin("seans_sayisi") + " / " + ps.Metin("birim_seans_fiyati"));

                    // 200 days ahead at 07:00, so the appointment lies in the future and the
                    // cancel times built from it can be compared against its start.
                    DateTime baslangic = CY.Veri.Saat.Bugun.AddDays(+200).AddHours(7);
                    string bas = ClinicHelpers.Zaman(baslangic);
                    // The appointment is linked to the package through `paket_satis_id`; the
                    // session deductions checked below go through this link.
                    long ran = app.Kaydet("randevu", new CY.Veri.Kayit
                    {
                        ["danisan_id"] = danisan, ["uzman_id"] = uzman, ["paket_satis_id"] = paket,
                        ["baslangic"] = bas, ["yer"] = "online", ["durum"] = "planlandi"
                    }, null);
                    // Başlangıca 2 saat kala iptal → %50 geç iptal ücreti ve paketten 1 seans düşüm.
                    app.Kaydet("randevu", new CY.Veri.Kayit
                    { ["durum"] = "iptal", ["iptal_zamani"] = ClinicHelpers.Zaman(baslangic.AddHours(-2)) }, ran);
                    // After a cancel two hours before the start, the stored status is expected to
                    // be changed from `iptal` to `gec_iptal`.
                    var r = app.Bul("randevu", ran);
                    app.Dogrula(r.Metin("durum") == "gec_iptal",
                        "Başlangıca 2 saat kala iptal geç iptal olmalı, bulunan: " + r.Metin("durum"));
                    // 50% of the 1000 per-session price = 500.
                    app.Dogrula(Yakin(r.Ondalik("tahakkuk_tutari"), 500m),
                        "Geç iptalde %50 = 500 ₺ tahakkuk etmeli, bulunan: " + r.Metin("tahakkuk_tutari"));
                    // 4 sessions minus the one used by the late cancel = 3.
                    app.Dogrula(app.Bul("paket_satis", paket).Tam("kalan_seans") == 3,
                        "Geç iptalde paketten 1 seans düşmeli (kalan 3).");

                    // Durum geri alınınca seans pakete iade edilir; süresinde iptal ücretsizdir.
                    app.Kaydet("randevu", new CY.Veri.Kayit { ["durum"] = "planlandi" }, ran);
                    // Setting the status back to `planlandi` is expected to return the session,
                    // bringing the count back to 4.
                    app.Dogrula(app.Bul("paket_satis", paket).Tam("kalan_seans") == 4,
                        "Durum geri alınınca seans pakete iade edilmeli (kalan 4).");
                    // A cancel three days before the start counts as on time: no charge, and the
                    // count stays at 4.
                    app.Kaydet("randevu", new CY.Veri.Kayit
                    { ["durum"] = "iptal", ["iptal_zamani"] = ClinicHelpers.Zaman(baslangic.AddDays(-3)) }, ran);
                    r = app.Bul("randevu", ran);
                    app.Dogrula(r.Metin("durum") == "iptal" && r.Ondalik("tahakkuk_tutari") == 0m
                                && app.Bul("paket_satis", paket).Tam("kalan_seans") == 4,
                        "Süresinde iptal ücretsiz olmalı ve paketten düşmemeli.");

                    // Gelmeme %100 ücrettir.
                    app.Kaydet("randevu", new CY.Veri.Kayit { ["durum"] = "gelmedi" }, ran);
                    // 100% of 1000 = 1000 charged, and one session used again, so 4 → 3.
                    app.Dogrula(Yakin(app.Bul("randevu", ran).Ondalik("tahakkuk_tutari"), 1000m)
                                && app.Bul("paket_satis", paket).Tam("kalan_seans") == 3,
                        "Gelmemede %100 tahakkuk ve paketten düşüm olmalı.");
                });

            // Overlap rules for the same expert (including the break between sessions), the same
            // room with a different expert, and the same client with a different expert. The test
            // also checks that a weekly series shares one series number.
            d.Test("Uzman, oda ve danışan çakışması (seans arası ara dahil) engellenir", app =>
            {
                // Needs at least two experts in the database; u1 and u2 are the two lowest ids.
                var uzmanlar = app.Db.KolonTam("SELECT `id` FROM `uzman` ORDER BY `id`").ToList();
                long u1 = uzmanlar[0], u2 = uzmanlar[1];
                // Gives u1 a 10-minute break between sessions. With the 50-minute 07:00 session
                // ending at 07:50, u1 is free again only at 08:00.
                app.Kaydet("uzman", new CY.Veri.Kayit { ["seans_arasi_ara_dk"] = 10 }, u1);
                long d1 = TestDanisan(app, "Test Çakışma Bir", "0599 100 00 02");
                long d2 = TestDanisan(app, "Test Çakışma İki", "0599 100 00 03");
                // All appointments in this test share one day 210 days ahead, away from the
                // package test's day at +200.
                string gun = Gun(+210);
                app.Kaydet("randevu", new CY.Veri.Kayit
                {
                    ["danisan_id"] = d1, ["uzman_id"] = u1, ["baslangic"] = gun + " 07:00:00",
                    ["sure_dk"] = 50, ["yer"] = "ofis", ["oda"] = "oda_1", ["durum"] = "planlandi"
                }, null);
                // Seans arası ara dolmadan (07:55, bitiş 08:00'a 5 dk var) reddedilir.
                HataBekle(app, () => app.Kaydet("randevu", new CY.Veri.Kayit
                {
                    ["danisan_id"] = d2, ["uzman_id"] = u1, ["baslangic"] = gun + " 07:55:00",
                    ["sure_dk"] = 30, ["yer"] = "online", ["durum"] = "planlandi"
                }, null), "Seans arası 10 dk dolmadan aynı uzmana randevu verilmemeli.");
                // 08:00 is exactly 07:50 + 10 minutes of break, so this save is expected to
                // succeed and return a positive id.
                long ok = app.Kaydet("randevu", new CY.Veri.Kayit
                {
                    ["danisan_id"] = d2, ["uzman_id"] = u1, ["baslangic"] = gun + " 08:00:00",
                    ["sure_dk"] = 30, ["yer"] = "online", ["durum"] = "planlandi"
                }, null);
                app.Dogrula(ok > 0, "Ara süresi sonrasındaki randevu kaydedilmeli.");
                // Aynı görüşme odası, başka uzmanla.
                HataBekle(app, () => app.Kaydet("randevu", new CY.Veri.Kayit
                {
                    ["danisan_id"] = d2, ["uzman_id"] = u2, ["baslangic"] = gun + " 07:20:00",
                    ["sure_dk"] = 30, ["yer"] = "ofis", ["oda"] = "oda_1", ["durum"] = "planlandi"
                }, null), "Dolu görüşme odasına başka uzmanla randevu verilmemeli.");
                // d1 already has 07:00–07:50, so 07:30 with another expert overlaps for the client
                // even though the location is online.
                HataBekle(app, () => app.Kaydet("randevu", new CY.Veri.Kayit
                {
                    ["danisan_id"] = d1, ["uzman_id"] = u2, ["baslangic"] = gun + " 07:30:00",
                    ["sure_dk"] = 30, ["yer"] = "online", ["durum"] = "planlandi"
                }, null), "Danışanın aynı saatte iki randevusu olmamalı.");
                // Haftalık 3 randevu tek seri numarasıyla.
                long seri = app.Kaydet("randevu", new CY.Veri.Kayit
                {
                    ["danisan_id"] = d2, ["uzman_id"] = u2, ["baslangic"] = gun + " 07:20:00",
                    ["sure_dk"] = 30, ["yer"] = "ofis", ["oda"] = "oda_2", ["durum"] = "planlandi",
                    ["tekrar"] = "haftalik", ["tekrar_adet"] = 3
                }, null);
                // The series is read through its first record; an empty series number fails the
                // check before any count is made.
                string no = app.Bul("randevu", seri).Metin("seri_no");
                // Three records are expected to carry the same series number, one for each weekly
                // repeat requested by `tekrar_adet`.
                app.Dogrula(no.Length > 0 && app.Say("randevu", new CY.Veri.Kosul { ["seri_no"] = no }) == 3,
                    "Haftalık 3 randevuluk seri aynı seri numarasıyla üretilmeli.");
            });

            // Collections: VAT and withholding are split out of an individual and a corporate
            // amount, an e-SMM receipt is checked for date and delete rules, and a package payment
            // is followed into the package debt and the client balance.
            d.Test("Tahsilat KDV / stopaj ayrıştırması, e-SMM kuralı ve paket ödemesi", app =>
            {
                // 1.200 ₺ bireysel (KDV %20 dahil): brüt 1.000 + KDV 200, stopaj yok.
                var (brut, kdv, stopaj, net) = ClinicHelpers.TahsilatAyristir(1200m, "bireysel", 20m, 0m);
                // 1200 including 20% VAT: 1200 / 1.20 = 1000 gross plus 200 VAT. With no
                // withholding, the net stays 1200.
                app.Dogrula(brut == 1000m && kdv == 200m && stopaj == 0m && net == 1200m,
                    $"Bireysel 1.200 ₺ (KDV %20) → 1.000 + 200 olmalı, bulunan {brut} + {kdv}");
                // Kurumsal müşteri: KDV %10 + stopaj %20 (örnek hesapla bire bir).
                long danisan = TestDanisan(app, "Test Kurum Danışanı", "0599 100 00 04",
                    new CY.Veri.Kayit { ["fatura_tipi"] = "kurumsal_stopajli", ["kurum_unvani"] = "Test Lojistik A.Ş." });
                // The billing type is not given here; it is expected to be copied from the client,
                // which was created as `kurumsal_stopajli`.
                long tahsilat = app.Kaydet("tahsilat", new CY.Veri.Kayit
                {
                    ["danisan_id"] = danisan, ["tarih"] = CY.Veri.Tr.Bugun(),
                    ["tutar"] = 1000, ["kdv_orani"] = 10, ["stopaj_orani"] = 20,
                    ["makbuz_durumu"] = "kesilecek"
                }, null);
                var kt = app.Bul("tahsilat", tahsilat);
                app.Dogrula(kt.Metin("fatura_tipi") == "kurumsal_stopajli",
                    "Makbuz tipi danışandan gelmeli.");
                // The net of 1000 equals gross × (1 + 0.10 − 0.20) = gross × 0.90. That gives
                // gross 1111.11, withholding 222.22 and VAT 111.11, and 1111.11 + 111.11 − 222.22
                // = 1000.
                app.Dogrula(Yakin(kt.Ondalik("brut_ucret"), 1111.11m, 0.01m)
                            && Yakin(kt.Ondalik("stopaj_tutari"), 222.22m, 0.01m)
                            && Yakin(kt.Ondalik("kdv_tutari"), 111.11m, 0.01m)
                            && Yakin(kt.Ondalik("net_tahsil"), 1000m, 0.01m),
                    "Kurumsal 1.000 ₺ (KDV %10, stopaj %20) → brüt 1.111,11 / stopaj 222,22 / KDV 111,11 olmalı, bulunan "
                    + kt.Metin("brut_ucret") + " / " + kt.Metin("stopaj_tutari") + " / " + kt.Metin("kdv_tutari"));
                // e-SMM kuralı: e-SMM tarihi tahsilattan önce olamaz; numara işlenince durum "kesildi" olur.
                HataBekle(app, () => app.Kaydet("tahsilat", new CY.Veri.Kayit
                { ["makbuz_durumu"] = "kesildi", ["esmm_no"] = "TST2026000000001", ["esmm_tarihi"] = Gun(-3) },
                    tahsilat), "e-SMM tarihi tahsilattan önce olamamalı.");
                app.Kaydet("tahsilat", new CY.Veri.Kayit
                { ["makbuz_durumu"] = "kesildi", ["esmm_no"] = "TST2026000000001", ["esmm_tarihi"] = CY.Veri.Tr.Bugun() },
                    tahsilat);
                // The same number, now dated today, is expected to be accepted and the receipt
                // status to read `kesildi`.
                app.Dogrula(app.Bul("tahsilat", tahsilat).Metin("makbuz_durumu") == "kesildi",
                    "e-SMM numarası işlenince durum \"kesildi\" olmalı.");
                // Kesilmiş e-SMM silinemez.
                HataBekle(app, () => app.Sil("tahsilat", tahsilat), "e-SMM kesilmiş tahsilat silinememeli.");
                // Paket ödemesi pakette ödenene ve kalan borca yansır.
                long hizmet = app.Db.DegerTam("SELECT `id` FROM `hizmet` WHERE `tur` = 'paket' ORDER BY `id` LIMIT 1");
                // Uses the first package-type service found in the database, so the package price
                // is read back rather than assumed.
                long paket = app.Kaydet("paket_satis", new CY.Veri.Kayit
                {
                    ["danisan_id"] = danisan, ["hizmet_id"] = hizmet, ["satis_tarihi"] = CY.Veri.Tr.Bugun()
                }, null);
                // The net amount is read after saving, so the debt and balance checks hold
                // whatever price that service has.
                decimal netPaket = app.Bul("paket_satis", paket).Ondalik("net_tutar");
                app.Kaydet("tahsilat", new CY.Veri.Kayit
                {
                    ["danisan_id"] = danisan, ["paket_satis_id"] = paket, ["tarih"] = CY.Veri.Tr.Bugun(),
                    ["tutar"] = 1000, ["makbuz_durumu"] = "kesilecek"
                }, null);
                var ps = app.Bul("paket_satis", paket);
                // After one payment of 1000, the package shows 1000 paid and its net amount minus
                // 1000 still owed.
                app.Dogrula(Yakin(ps.Ondalik("odenen"), 1000m) && Yakin(ps.Ondalik("kalan_borc"), netPaket - 1000m),
                    "Paket ödemesi pakette ödenen ve kalan borca yansımalı.");
                // The balance subtracts two payments of 1000: this package payment and the earlier
                // corporate collection of the same client, whose net was 1000.
                app.Dogrula(Yakin(ClinicHelpers.DanisanBakiye(app, danisan), netPaket - 1000m - 1000m),
                    "Danışan bakiyesi = paket net tutarı − tahsilatlar olmalı.");
            });

            // Scale scoring: totals and severity bands for PHQ-9 and GAD-7, the item-9 risk flag,
            // rejection of incomplete answers, and a stored application with its change from the
            // previous score.
            d.Test("PHQ-9 puanlama, şiddet bandı ve 9. madde risk uyarısı", app =>
            {
                // 0+1+2+3+0+1+2+3+1 = 13; the last (ninth) answer is 1, above 0, so risk is 1.
                var (toplam1, bant1, risk1) = ClinicHelpers.OlcekPuanla("phq9", new[] { 0, 1, 2, 3, 0, 1, 2, 3, 1 });
                app.Dogrula(toplam1 == 13 && bant1 == "Orta" && risk1 == 1,
                    $"Puan 13 / Orta / risk olmalı, bulunan: {toplam1} / {bant1} / {risk1}");
                // Seven answers of 3 = 21. The risk value is expected to be 0 for this scale.
                var (toplam2, bant2, risk2) = ClinicHelpers.OlcekPuanla("gad7", new[] { 3, 3, 3, 3, 3, 3, 3 });
                app.Dogrula(toplam2 == 21 && bant2 == "Ağır" && risk2 == 0,
                    "GAD-7 21 puan Ağır olmalı (risk maddesi yok).");
                // Only three answers for a nine-item scale must throw `CY.Veri.Hata`.
                HataBekle(app, () => ClinicHelpers.OlcekPuanla("phq9", new[] { 1, 1, 1 }), "Eksik cevaplı ölçek puanlanmamalı.");
                // Stored scale results are written under the psychologist test account, and the
                // earlier user is logged back in afterwards.
                RolIle(app, () =>
                {
                    TestGiris(app, "psikolog@demo.local");
                    long danisan = TestDanisan(app, "Test Ölçek Danışanı", "0599 100 00 05");
                    // Önceki uygulama (16 puan) — değişim farkı bundan üretilir.
                    app.Kaydet("olcek_uygulama", new CY.Veri.Kayit
                    {
                        ["danisan_id"] = danisan, ["olcek_kodu"] = "phq9",
                        ["tarih"] = ClinicHelpers.Zaman(CY.Veri.Saat.Simdi.AddDays(-28)),
                        ["cevaplar"] = "2,2,2,2,2,2,2,2,0"   // 16
                    }, null);
                    // Answers here are space-separated while the earlier record used commas; both
                    // are expected to score, 13 here against 16 before.
                    long son = app.Kaydet("olcek_uygulama", new CY.Veri.Kayit
                    {
                        ["danisan_id"] = danisan, ["olcek_kodu"] = "phq9",
                        ["tarih"] = CY.Veri.Tr.Simdi(),
                        ["cevaplar"] = "0 1 2 3 0 1 2 3 1",   // 13, 9. madde > 0 → risk
                        ["uzman_yorumu"] = "Gizli yorum"
                    }, null);
                    var r = app.Bul("olcek_uygulama", son);
                    // The change is the new total minus the previous one: 13 − 16 = −3.
                    app.Dogrula(r.Tam("toplam_puan") == 13 && r.Tam("risk_uyarisi") == 1
                                && r.Tam("onceki_puan") == 16 && r.Tam("degisim") == -3,
                        "Toplam 13, risk 1, önceki 16, değişim -3 olmalı, bulunan: "
                        + r.Metin("toplam_puan") + "/" + r.Metin("risk_uyarisi") + "/"
                        + r.Metin("onceki_puan") + "/" + r.Metin("degisim"));
                    // A stored result with the risk flag is expected to mark the client as at
                    // risk.
                    app.Dogrula(ClinicHelpers.DanisanRisk(app, danisan) == 1,
                        "Risk uyarılı ölçek danışanın risk bayrağını kaldırmalı.");
                    // The comment column is expected to hold only the `[şifreli]` placeholder, and
                    // the encrypted column to start with the `dd1:` prefix.
                    app.Dogrula(r.Metin("uzman_yorumu") == "[şifreli]"
                                && r.Metin("sifreli").StartsWith("dd1:", StringComparison.Ordinal),
                        "Uzman yorumu şifreli saklanmalı.");
                    // "Sonraki ölçüm" hatırlatması en güncel uygulamadan yapılır; eskisini çağırmaz.
                    app.Dogrula(app.Db.DegerTam("SELECT COUNT(*) FROM `olcek_uygulama` WHERE `danisan_id` = ? AND `son_uygulama` = 1", danisan) == 1,
                        "Tekrar hatırlatması yalnızca son uygulamada olmalı.");
                });
            });

            // Session notes: stored encrypted and readable only by their author. Another expert
            // can neither edit nor list them. Once locked, a note keeps its content and lock and
            // cannot be deleted, but can still take encrypted additions.
            d.Test("Seans notu şifreli saklanır, yalnızca yazar okur; kilitli nota yalnızca ek eklenir", app =>
            {
                RolIle(app, () =>
                {
                    // The psychologist becomes the author of the note; `ben.Id` is compared with
                    // `yazar_id` below.
                    var ben = TestGiris(app, "psikolog@demo.local");
                    long danisan = TestDanisan(app, "Test Not Danışanı", "0599 100 00 06");
                    long not1 = app.Kaydet("seans_notu", new CY.Veri.Kayit
                    {
                        ["danisan_id"] = danisan, ["tarih"] = CY.Veri.Tr.Simdi(), ["format"] = "serbest",
                        ["icerik"] = "Gizli seans içeriği 4711"
                    }, null);
                    // Reads the raw row straight from the database rather than through `Bul`, so
                    // the check sees what is actually stored.
                    var ham = app.Db.Satir("SELECT * FROM `seans_notu` WHERE `id` = ?", not1);
                    // The marker number 4711 from the content must not appear in the encrypted
                    // text.
                    app.Dogrula(ham.Metin("icerik") == "[şifreli]" && ham.Metin("sifreli").StartsWith("dd1:", StringComparison.Ordinal)
                                && !ham.Metin("sifreli").Contains("4711"),
                        "Not veritabanında düz metin olarak durmamalı.");
                    app.Dogrula(ham.Tam("yazar_id") == ben.Id
                                && ClinicHelpers.SifreliAc(app, ham).GetValueOrDefault("icerik") == "Gizli seans içeriği 4711",
                        "Yazar notu çözebilmeli.");
                    // Switches to the dietitian test account, a different expert from the note's
                    // author.
                    TestGiris(app, "diyetisyen@demo.local");
                    app.Dogrula(!ClinicHelpers.YazarMi(app, ham), "Başka uzman yazar sayılmamalı.");
                    HataBekle(app, () => app.Kaydet("seans_notu", new CY.Veri.Kayit { ["icerik"] = "Değiştirme denemesi" }, not1),
                        "Başka kullanıcı seans notunu düzenleyememeli.");
                    // The note's id condition is combined with the table's access condition, so a
                    // count of 0 means the note is filtered out of this user's lists.
                    app.Dogrula(app.Say("seans_notu", new CY.Veri.Kosul { ["id"] = not1 } + app.Motor.ErisimKosulu("seans_notu")) == 0,
                        "Başka uzman notu listesinde görmemeli.");
                    // Back to the author, since only the author is expected to lock and extend the
                    // note.
                    TestGiris(app, "psikolog@demo.local");
                    // Kilitliyken serbest metne dokunulmaz; tarihli ek eklenir.
                    app.Kaydet("seans_notu", new CY.Veri.Kayit { ["kilitli"] = 1 }, not1);   // serbest → kilitli
                    // One save tries three things at once: changing the content, adding an
                    // addition, and unlocking. Only the addition is expected to take effect.
                    app.Kaydet("seans_notu", new CY.Veri.Kayit
                    { ["icerik"] = "Sonradan değiştirme", ["ek_not"] = "Tarih damgalı ek bilgi", ["kilitli"] = 0 }, not1);  // kilidi açma denemesi
                    var k = app.Db.Satir("SELECT * FROM `seans_notu` WHERE `id` = ?", not1);
                    app.Dogrula(k.Tam("kilitli") == 1, "Kilit kaldırılamamalı.");
                    app.Dogrula(ClinicHelpers.SifreliAc(app, k).GetValueOrDefault("icerik") == "Gizli seans içeriği 4711",
                        "Kilitli notun içeriği değişmemeli.");
                    // Additions are stored encrypted in `sifreli_ekler`; a null decryption becomes
                    // an empty string, which makes the check fail instead of throwing.
                    app.Dogrula((ClinicHelpers.Coz(app, k["sifreli_ekler"]) ?? "").Contains("Tarih damgalı ek bilgi"),
                        "Kilitli nota ek eklenebilmeli (şifreli).");
                    HataBekle(app, () => app.Sil("seans_notu", not1), "Kilitli not silinememeli.");
                });
            });

            // Diet rules: BMI and its class, carrying height over from the earlier measurement,
            // and BMR/TDEE. Also covered: scaling a template plan, allergy confirmation before
            // approval, versioning of approved plans, and parental consent for clients under 18.
            d.Test("Diyet: BKİ, BMH / hedef kalori, şablondan ölçekleme, alerji onayı ve 18 yaş altı veli onamı",
                app =>
                {
                    RolIle(app, () =>
                    {
                        // Measurements and plans in this test are saved under the dietitian test
                        // account.
                        TestGiris(app, "diyetisyen@demo.local");
                        long danisan = TestDanisan(app, "Test Diyet Danışanı", "0599 100 00 07");
                        // Son dönem 2 ölçüm (önceki-fark + boy'dan BKİ).
                        long ilk = app.Kaydet("olcum", new CY.Veri.Kayit
                        { ["danisan_id"] = danisan, ["tarih"] = Gun(-14), ["kilo_kg"] = 80, ["boy_cm"] = 165 }, null);
                        var ilkR = app.Bul("olcum", ilk);
                        // 80 / 1.65² = 80 / 2.7225 ≈ 29.38, which rounds to 29.4 and falls in the
                        // overweight class.
                        app.Dogrula(System.Math.Abs(ilkR.Ondalik("bki") - 29.4m) < 0.05m
                                    && ilkR.Metin("bki_sinifi") == "fazla_kilolu",
                            "BKİ 29,4 ve \"fazla kilolu\" olmalı, bulunan: " + ilkR.Metin("bki") + " " + ilkR.Metin("bki_sinifi"));
                        // No height is given, so it is expected to be taken from the measurement
                        // 14 days earlier.
                        long son = app.Kaydet("olcum", new CY.Veri.Kayit
                        { ["danisan_id"] = danisan, ["tarih"] = CY.Veri.Tr.Bugun(), ["kilo_kg"] = 78.5m }, null);
                        // The weight change is 78.5 − 80 = −1.5 kg against the earlier
                        // measurement.
                        var sonR = app.Bul("olcum", son);
                        app.Dogrula(Yakin(sonR.Ondalik("boy_cm"), 165m)
                                    && Yakin(sonR.Ondalik("onceki_fark_kg"), -1.5m),
                            "Boş boy son ölçümden gelmeli ve önceki fark -1,5 kg olmalı.");
                        // Fiziksel aktivite: orta → PAL 1,55.
                        app.Kaydet("anamnez", new CY.Veri.Kayit
                        { ["danisan_id"] = danisan, ["tur"] = "diyet", ["tarih"] = CY.Veri.Tr.Bugun(),
                          ["fiziksel_aktivite"] = "orta",
                          ["alerji_intolerans"] = "laktoz" }, null);
                        // BMH (Mifflin-St Jeor) ve TDEE elle hesaplanıp karşılaştırılır.
                        int yas = ClinicHelpers.Yas("1990-01-01").Value;
                        // Mifflin-St Jeor for women: 10 × 78.5 + 6.25 × 165 − 5 × age − 161. The
                        // latest weight and the carried-over height are used, and TDEE multiplies
                        // by 1.55 for moderate activity.
                        double bmh = 10 * 78.5 + 6.25 * 165 - 5 * yas - 161;
                        // Uses the first template plan in the database; its average daily calories
                        // set the scaling ratio.
                        long sablon = app.Db.DegerTam("SELECT `id` FROM `diyet_plani` WHERE `sablon_mu` = 1 ORDER BY `id` LIMIT 1");
                        var sab = app.Bul("diyet_plani", sablon);
                        long plan = ClinicHelpers.SablondanPlan(app, sablon, new CY.Veri.Kayit
                        { ["danisan_id"] = danisan, ["hedef_kcal"] = 1800, ["plan_turu"] = "kilo_verme" });
                        var pln = app.Bul("diyet_plani", plan);
                        // Both sides are rounded to whole kcal with the same `Yuvarla`, so the
                        // comparison does not depend on floating-point noise.
                        app.Dogrula(pln.Tam("bmh_kcal") == (long)ClinicHelpers.Yuvarla(bmh, 0)
                                    && pln.Tam("tdee_kcal") == (long)ClinicHelpers.Yuvarla(bmh * 1.55, 0),
                            "BMH (Mifflin) " + ClinicHelpers.Yuvarla(bmh, 0).ToString(Inv) + " ve TDEE (PAL 1,55) olmalı, bulunan "
                            + pln.Metin("bmh_kcal") + " / " + pln.Metin("tdee_kcal"));
                        // Şablondan ölçekleme: porsiyonlar hedef/şablonKcal, 0,5 ölçüye yuvarlanır, taslak kalır.
                        double oran = 1800.0 / CY.Veri.Cevir.Double(sab["gunluk_ort_kcal"]);
                        var kalSab = app.Kalemler("diyet_plani", sablon)[0];
                        var kalPln = app.Kalemler("diyet_plani", plan)[0];
                        // Only the first item is checked: template amount × ratio, rounded to the
                        // nearest half, must match within 0.001.
                        app.Dogrula(Math.Abs(CY.Veri.Cevir.Double(kalPln["miktar"]) - ClinicHelpers.YarimYuvarla(CY.Veri.Cevir.Double(kalSab["miktar"]) * oran)) < 0.001,
                            "Porsiyon hedef kaloriye ölçeklenip 0,5 ölçüye yuvarlanmalı.");
                        // The scaled plan stays a draft, and its deviation from the target must be
                        // within ±15%.
                        app.Dogrula(pln.Metin("durum") == "taslak" && Math.Abs(pln.Ondalik("sapma_yuzde")) <= 15,
                            "Ölçeklenen plan taslak olmalı ve hedefe ±%15 yakın olmalı, sapma: " + pln.Metin("sapma_yuzde"));
                        // Alerji teyidi olmadan (sütlü gruplar) onay reddedilir; teyitle onaylanır.
                        HataBekle(app, () => app.Kaydet("diyet_plani", new CY.Veri.Kayit { ["durum"] = "onayli" }, plan),
                            "Laktoz intoleransı olan danışanda süt ürünlü plan alerji teyidi olmadan onaylanmamalı.");
                        // With `alerji_onay` set, the same approval is expected to go through and
                        // record the approver and the allergen warning.
                        app.Kaydet("diyet_plani", new CY.Veri.Kayit { ["durum"] = "onayli", ["alerji_onay"] = 1 }, plan);
                        pln = app.Bul("diyet_plani", plan);
                        app.Dogrula(pln.Metin("durum") == "onayli" && pln.Tam("onaylayan_id") > 0
                                    && !CY.Veri.Cevir.Bos(pln["alerji_uyarisi"]),
                            "Teyitle plan onaylanmalı, onaylayan ve alerjen listesi yazılmalı.");
                        // Onaylı planın kalemleri değiştirilemez; yeni versiyon + arşiv.
                        var kalemler = app.Kalemler("diyet_plani", plan);
                        // Changes only the in-memory copy of the first item, which is then sent
                        // with the save below.
                        kalemler[0]["miktar"] = kalemler[0].Ondalik("miktar") + 1m;
                        HataBekle(app, () => app.Kaydet("diyet_plani", new CY.Veri.Kayit { ["durum"] = "onayli" }, plan, kalemler),
                            "Onaylı planın kalemleri değiştirilememeli.");
                        // A new version is expected to be opened as version 2, with the approved
                        // plan moved to the archive.
                        long yeni = ClinicHelpers.YeniVersiyon(app, plan);
                        app.Dogrula(app.Bul("diyet_plani", plan).Metin("durum") == "arsiv"
                                    && app.Bul("diyet_plani", yeni).Tam("versiyon") == 2,
                            "Yeni versiyon v2 taslak açılmalı, eski plan arşivlenmeli.");
                        // 18 yaş altında veli onamı olmadan ölçüm açılamaz.
                        long cocuk = TestDanisan(app, "Test Reşit Olmayan", "0599 100 00 08",
                            new CY.Veri.Kayit { ["dogum_tarihi"] = CY.Veri.Saat.Bugun.AddYears(-15).ToString("yyyy-MM-dd", Inv) });
                        // The client is 15 years old and has no parental consent yet, so the
                        // measurement must be rejected.
                        HataBekle(app, () => app.Kaydet("olcum", new CY.Veri.Kayit
                        { ["danisan_id"] = cocuk, ["tarih"] = CY.Veri.Tr.Bugun(), ["kilo_kg"] = 50, ["boy_cm"] = 160 }, null),
                            "18 yaş altında veli onamı olmadan ölçüm açılmamalı.");
                        // Both the parent's name and a `veli_onami` consent record are added
                        // before the same measurement is tried again.
                        app.Kaydet("danisan", new CY.Veri.Kayit { ["veli_ad_soyad"] = "Test Veli" }, cocuk);
                        app.Kaydet("onam_kaydi", new CY.Veri.Kayit
                        { ["danisan_id"] = cocuk, ["tur"] = "veli_onami", ["onay_tarihi"] = CY.Veri.Tr.Simdi() }, null);
                        app.Dogrula(app.Kaydet("olcum", new CY.Veri.Kayit
                        { ["danisan_id"] = cocuk, ["tarih"] = CY.Veri.Tr.Bugun(), ["kilo_kg"] = 50, ["boy_cm"] = 160 }, null) > 0,
                            "Veli onamı sonrası ölçüm kaydedilmeli.");
                    });
                });
        }
    }
}
