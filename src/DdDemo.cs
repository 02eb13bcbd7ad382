/*
 * Fills an empty clinic database with a linked set of demo records through the Uygulama object:
 * settings, users, staff cards, a service catalogue, clients, consents, histories, measurements,
 * package sales, appointments, payments, diet plans, session notes, scale results and note-access
 * entries. Yukle is the only entry point, and its steps must run in the order written, because
 * later steps look up ids that earlier steps stored in local dictionaries or in DemoState.
 * DemoState is passed by ref to the helpers, so the receipt counter and the cut-off date they read
 * or change stay shared for the whole run. Dates are written relative to Saat.Bugun and
 * Saat.Simdi, so each run places the records around the current day. Appointments that were saved
 * and lie in the past are read back and collected, and both the payment step and the session-note
 * step are driven from that list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CY.Veri;

namespace DanisanDefteri;

/// <summary>Demo veri kurulumu — hasta kayıtları, randevular, diyet planları, seans notları ve ölçekler.</summary>
public static class DdDemo
{
    /// <summary>
    /// Every date and number turned into text here uses the invariant culture, so "yyyy-MM-dd"
    /// strings and zero-padded receipt numbers come out the same whatever the machine's locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Kurulum boyunca yardımcı metotların paylaştığı durum.</summary>
    private struct DemoState
    {
        /// <summary>
        /// The application object that every save and query goes through; Yukle sets it once, and
        /// every helper reads it from the shared state.
        /// </summary>
        public Uygulama app;
        /// <summary>
        /// Cut-off date as a "yyyy-MM-dd" string; payments dated strictly before it are stored as
        /// receipted. Yukle sets it before the first TahsilatKaydet call.
        /// </summary>
        public string kesimSiniri;
        /// <summary>
        /// Maps a short client key to the id returned when that client was saved. A struct created
        /// with new() leaves this null, so Yukle must assign it before the client loop, and each
        /// later lookup needs a key that was saved.
        /// </summary>
        public Dictionary<string, long> ClientIds;
        /// <summary>
        /// Running count of receipt numbers issued so far; TahsilatKaydet raises it by one only for
        /// receipted payments, so the numbers stay consecutive across the whole run.
        /// </summary>
        public int esmm;
        /// <summary>
        /// Food rows keyed by their name, each holding id, portion grams and kcal per 100 g; Kalem
        /// reads from it, so it has to be filled before any diet item is built.
        /// </summary>
        public Dictionary<string, Kayit> besin;
    }

    /// <summary>Bugünden verilen gün farkı kadar uzaktaki tarihi yyyy-MM-dd biçiminde verir.</summary>
    private static string Gun(int fark)
    {
        // Returns only the date part, for example Gun(-4) gives the date four days before
        // Saat.Bugun. The fixed "yyyy-MM-dd" form also lets TahsilatKaydet compare dates as plain
        // strings.
        return Saat.Bugun.AddDays(fark).ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>Bugüne göre günü ve saat metnini, standart saat biçimine çevirerek verir.</summary>
    private static string Zaman(int fark, string saat)
    {
        // The time is expected as "HH:mm" and gets seconds appended, so Zaman(-30, "09:40") gives
        // Gun(-30) followed by " 09:40:00".
        return Gun(fark) + " " + saat + ":00";
    }

    /// <summary>Kaydı, varsa kalemleriyle birlikte sessiz seçenekle kaydeder.</summary>
    private static long Kaydet(Uygulama app, string tablo, Kayit veri, List<Kayit>? kalemler = null)
    {
        // Passes null where the update calls later in the file pass an existing plan id, so every
        // call through this wrapper adds a new row. The optional item list is stored together with
        // the main record.
        return app.Kaydet(tablo, veri, null, kalemler, KaydetSecenek.SessizSecenek);
    }

    /// <summary>Metnin MD5 özetini küçük harfli onaltılık metin olarak verir.</summary>
    private static string Md5(string s)
    {
        // Convert.ToHexString returns uppercase hex, so the result is lowercased. The full digest
        // is 32 characters, and callers keep only the first 10.
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    }

    /// <summary>Randevu kaydeder; hata olursa paketli randevuyu paketsiz, yedek hizmetle tekrar dener.</summary>
    private static long? RandevuKaydet(ref DemoState st, Kayit r, long? yedekHizmet)
    {
        // The first attempt saves the record exactly as built. Any Hata from the save is caught
        // here instead of stopping the whole demo setup.
        try
        {
            return Kaydet(st.app, "randevu", r);
        }
        catch (Hata)
        {
            // A record with no package id gets no second attempt, and the appointment is just
            // skipped with a null result.
            if (Cevir.Bos(r["paket_satis_id"])) return null;
            // Çakışmalı paketli randevuyu paketsiz dene
            r["paket_satis_id"] = null;
            // The record is changed in place, so the caller's Kayit now also has no package and
            // uses the fallback service. A null fallback leaves the appointment with no service id
            // on the retry.
            r["hizmet_id"] = yedekHizmet;
            try
            {
                return Kaydet(st.app, "randevu", r);
            }
            catch (Hata)
            {
                // A failure on the retry is swallowed too; callers treat null as "not saved" and
                // leave it out of the past-session list.
                return null;
            }
        }
    }

    /// <summary>Tahsilat kaydeder; kesim sınırından önceki tarihler için makbuz numarası verir.</summary>
    private static void TahsilatKaydet(ref DemoState st, string danisan, long uzman, string tarih,
        decimal tutar, long? paket = null, long? randevuId = null,
        string odeme = "kredi_karti")
    {
        // Because both strings are in "yyyy-MM-dd" form, ordinal order matches date order: with
        // the cut-off at Gun(-4), a payment at Gun(-40) counts as receipted and one at Gun(-2)
        // does not. If kesimSiniri were still null, any date compares greater, so nothing would be
        // receipted.
        bool kesildi = string.CompareOrdinal(tarih, st.kesimSiniri) < 0;
        Kayit veri = new()
        {
            ["danisan_id"] = st.ClientIds[danisan],
            ["uzman_id"] = uzman,
            ["tarih"] = tarih,
            ["tutar"] = tutar,
            ["paket_satis_id"] = paket,
            ["randevu_id"] = randevuId,
            ["odeme_sekli"] = odeme,
            ["makbuz_durumu"] = kesildi ? "kesildi" : "kesilecek",
        };
        // Only receipted payments get a receipt number and date; the others stay marked
        // "kesilecek" with neither field set.
        if (kesildi)
        {
            // Pre-increments the shared counter and offsets it by 1200, padded to nine digits,
            // behind "DNG" and the payment's four-digit year. With the counter at 0 the first
            // number is "DNG" + year + "000001201", and the next is "...000001202".
            veri["esmm_no"] = "DNG" + tarih.Substring(0, 4) + (1200 + ++st.esmm).ToString("000000000", Inv);
            veri["esmm_tarihi"] = tarih;
        }
        // Calls the application directly with the same silent option that Kaydet uses, and the
        // returned id is not used.
        st.app.Kaydet("tahsilat", veri, null, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>Besin kaydının veritabanındaki satırını diyet planı kalemine hazırlar.</summary>
    private static Kayit Kalem(ref DemoState st,
        string ogun, string ad, decimal miktar, string alt = "a",
        string gunKodu = "her_gun")
    {
        // Looks up the food by its exact name; a name that is not in the table throws
        // KeyNotFoundException and stops the setup.
        Kayit x = st.besin[ad];
        // The portion grams and kcal per 100 g are copied from the food row into each item, so the
        // plan item carries its own energy figures beside the amount.
        return new Kayit
        {
            ["gun"] = gunKodu,
            ["ogun"] = ogun,
            ["alternatif"] = alt,
            ["besin_id"] = x.Id,
            ["miktar"] = miktar,
            ["olcu_gram"] = x.Ondalik("olcu_gram"),
            ["kcal_100"] = x.Ondalik("enerji_kcal_100g"),
        };
    }

    /// <summary>Danışanın verilerine göre hedef günlük enerji miktarını hesaplar.</summary>
    private static int EnerjiHedefi(ref DemoState st, long danisanId, double haftalik)
    {
        // Yukle calls this only after the client's anamnesis and measurements have been stored, so
        // the parameters are read from data saved earlier in the same run.
        ClinicHelpers.DiyetParametre prm = ClinicHelpers.DiyetParametresi(st.app, danisanId);
        double? bmh = ClinicHelpers.Bmh("mifflin", prm);
        // When the Mifflin result is missing or not positive, a base of 1400 kcal is used instead.
        double ham = bmh.HasValue && bmh.Value > 0 ? bmh.Value : 1400;
        // An activity code with no entry in the Pal table falls back to a factor of 1.375.
        double pal = ClinicHelpers.Pal.TryGetValue(prm.Aktivite, out double p) ? p : 1.375;
        int kcal = ClinicHelpers.HedefKcal(ham * pal, haftalik);
        // The result is the largest of three values: the HedefKcal figure, the base rounded up to
        // a multiple of 50, and a floor of 1500 for "erkek" and 1200 otherwise. For example, with
        // a base of 1430 the rounded value is ceil(28.6) × 50 = 1450, so a HedefKcal of 1380
        // becomes 1450.
        return Math.Max(Math.Max(kcal, (int)(Math.Ceiling(ham / 50) * 50)), prm.Cinsiyet == "erkek" ? 1500 : 1200);
    }

    /// <summary>Şablondan danışana diyet planı oluşturur; durum verilirse planı o durumla günceller.</summary>
    private static long PlanOlustur(ref DemoState st,
        string danisan, long sablon, long uzman, string tur,
        double haftalik, int basGun, int kontrolGun, string? durum,
        Kayit? ek = null)
    {
        // The plan is built from the template with these client fields, and its target kcal is
        // computed from the client's stored data instead of being copied from the template.
        long id = ClinicHelpers.SablondanPlan(st.app, sablon, new Kayit
        {
            ["danisan_id"] = st.ClientIds[danisan],
            ["uzman_id"] = uzman,
            ["plan_turu"] = tur,
            ["haftalik_hedef_kg"] = Cevir.DoubleOndalik(haftalik),
            ["hedef_kcal"] = EnerjiHedefi(ref st, st.ClientIds[danisan], haftalik),
            ["baslangic"] = Gun(basGun),
            ["kontrol_tarihi"] = Gun(kontrolGun),
        });
        // A null status leaves the plan as SablondanPlan created it. Otherwise a second save by id
        // sets the status, with any extra fields such as an allergy-approval flag merged into the
        // same update.
        if (durum is not null)
        {
            st.app.Kaydet("diyet_plani",
                new Kayit { ["durum"] = durum }.Birlestir(ek), id, null, KaydetSecenek.SessizSecenek);
        }
        return id;
    }

    /// <summary>Örnek bilgileri veritabanına kaydeder.</summary>
    public static void Yukle(Uygulama app)
    {
        // Only app is set here; the dictionaries in the struct start null and are filled step by
        // step further down.
        DemoState st = new() { app = app };
        // Called once before any of the Demo value generators used below.
        Demo.Tohum(42);

        // Ayarlar
        st.app.AyarYaz("firma_adi", "Denge Beslenme ve Psikolojik Danışmanlık");
        // Clinic name, address and phone are stored as plain settings before any records are
        // created.
        st.app.AyarYaz("firma_adres", "Fethiye Mah. Ata Bulvarı No:118 Kat:3 Nilüfer/Bursa");
        st.app.AyarYaz("firma_telefon", "02244530817");
        // Runs before any diet items are built; the diet section later reads the besin table by
        // name, and Kalem needs every name it uses to be found there.
        ClinicHelpers.BesinPaketiYukle(st.app);

        // Sistem kullanıcıları
        long dKullanici = st.app.KullaniciOlustur("Elif Kaya", "diyetisyen@demo.local", "Demo1234", "uzman", "05324182261", null);
        // The user ids returned here are later linked to staff cards and used as author ids on
        // histories, notes and scales.
        long pKullanici = st.app.KullaniciOlustur("Mert Aydın", "psikolog@demo.local", "Demo1234", "uzman", "05357730418", null);
        st.app.KullaniciOlustur("Zeynep Arslan", "sekreter@demo.local", "Demo1234", "sekreter", null, null);
        st.app.KullaniciOlustur("Hakan Demir (SMMM)", "mali@demo.local", "Demo1234", "mali_musavir", null, null);
        // Picks the lowest-id user with the "yonetici" role. The next line treats a result of 0 as
        // no such user, so the third staff card and the notes written by that expert then get a
        // null user or author id.
        long yoneticiId = st.app.Db.DegerTam("SELECT `id` FROM `sistem_kullanici` WHERE `rol` = 'yonetici' ORDER BY `id` LIMIT 1");
        long? yonetici = yoneticiId == 0 ? null : yoneticiId;

        // --- Çalışan kartları ---
        long dUzman = Kaydet(st.app, "uzman", new Kayit
        {
            ["unvan"] = "Dyt.", ["ad_soyad"] = "Elif Kaya", ["meslek"] = "diyetisyen",
            ["kullanici_id"] = dKullanici, ["telefon"] = "0532 418 22 61", ["eposta"] = "elif.kaya@ornek-danismanlik.com.tr",
            ["diploma_no"] = "HÜ-BDB-2014-0457", ["ruhsat_no"] = "16-NLF-SMR-2025-0118", ["ruhsat_tarihi"] = "2025-11-20",
            ["sigorta_belge_bitis"] = Gun(21), ["tckn"] = Demo.Tckn(), ["vergi_dairesi"] = "Nilüfer", ["iban"] = Demo.Iban(),
            ["gider_payi_yuzde"] = 40, ["varsayilan_seans_dk"] = 40, ["seans_arasi_ara_dk"] = 10,
            ["calisma_bas"] = "09:00", ["calisma_bit"] = "18:00", ["takvim_rengi"] = "#16a34a", ["aktif"] = 1,
        });
        // Each staff card is saved once, and its returned id is what appointments, plans, notes
        // and payments use as uzman_id.
        long pUzman = Kaydet(st.app, "uzman", new Kayit
        {
            ["unvan"] = "Uzm. Kl. Psk.", ["ad_soyad"] = "Mert Aydın", ["meslek"] = "klinik_psikolog",
            ["kullanici_id"] = pKullanici, ["telefon"] = "0535 773 04 18", ["eposta"] = "mert.aydin@ornek-danismanlik.com.tr",
            ["diploma_no"] = "AÜ-PSK-2012-1123", ["ruhsat_no"] = "16-NLF-SMR-2025-0119", ["ruhsat_tarihi"] = "2025-11-20",
            ["sigorta_belge_bitis"] = Gun(140), ["tckn"] = Demo.Tckn(), ["vergi_dairesi"] = "Nilüfer", ["iban"] = Demo.Iban(),
            ["gider_payi_yuzde"] = 40, ["varsayilan_seans_dk"] = 50, ["seans_arasi_ara_dk"] = 10,
            ["calisma_bas"] = "10:00", ["calisma_bit"] = "19:00", ["takvim_rengi"] = "#7c3aed", ["aktif"] = 1,
        });
        // This card's insurance end date is Gun(-3), already past, while the other two end in the
        // future.
        long yUzman = Kaydet(st.app, "uzman", new Kayit
        {
            ["unvan"] = "Uzm. Dyt.", ["ad_soyad"] = "Selin Yıldız", ["meslek"] = "diyetisyen",
            ["kullanici_id"] = yonetici, ["telefon"] = "0533 902 11 47", ["eposta"] = "selin.yildiz@ornek-danismanlik.com.tr",
            ["diploma_no"] = "EÜ-BDB-2010-0219", ["ruhsat_no"] = "16-NLF-SMR-2025-0117", ["ruhsat_tarihi"] = "2025-11-20",
            ["sigorta_belge_bitis"] = Gun(-3), ["tckn"] = Demo.Tckn(), ["vergi_dairesi"] = "Nilüfer", ["iban"] = Demo.Iban(),
            ["gider_payi_yuzde"] = 20, ["varsayilan_seans_dk"] = 45, ["seans_arasi_ara_dk"] = 15,
            ["calisma_bas"] = "09:00", ["calisma_bit"] = "17:30", ["takvim_rengi"] = "#0f766e", ["aktif"] = 1,
        });

        // --- Hizmet katalogu ---
        Dictionary<string, long> hizmetler = new();
        (string anahtar, string kod, string ad, string meslek, string tur, int? seans, int? gecerlilik, int sure, int fiyat, int iptal, int gelmeme)[] kat =
        [
            ("dyt_ilk", "DYT-ILK", "Diyet ilk görüşme ve vücut analizi", "diyet", "ilk_gorusme", null, null, 60, 1800, 50, 100),
            ("dyt_kontrol", "DYT-KON", "Diyet kontrol seansı", "diyet", "tek_seans", null, null, 30, 900, 50, 100),
            ("dyt_p4", "DYT-P4", "4 seanslık diyet paketi", "diyet", "paket", 4, 60, 30, 3200, 50, 100),
            ("dyt_p8", "DYT-P8", "8 seanslık diyet paketi", "diyet", "paket", 8, 120, 30, 6000, 50, 100),
            ("psk_ilk", "PSK-ILK", "Psikolojik değerlendirme (ilk görüşme)", "psikoloji", "ilk_gorusme", null, null, 60, 3000, 50, 100),
            ("psk_seans", "PSK-BRY", "Bireysel terapi seansı", "psikoloji", "tek_seans", null, null, 50, 2500, 50, 100),
            ("psk_p6", "PSK-P6", "6 seanslık bireysel terapi paketi", "psikoloji", "paket", 6, 90, 50, 13500, 50, 100),
            ("psk_online", "PSK-ONL", "Online terapi seansı", "psikoloji", "online_seans", null, null, 50, 2300, 50, 100),
            ("psk_cift", "PSK-CFT", "Çift / aile seansı", "psikoloji", "cift_aile", null, null, 75, 3800, 50, 100),
        ];
        // Each catalogue entry is saved with a fixed VAT rate of 20, and its id is stored under
        // the short key, which the package-sale and appointment tables below refer to. A repeated
        // key would overwrite the earlier id.
        foreach (var h in kat)
        {
            hizmetler[h.anahtar] = Kaydet(st.app, "hizmet", new Kayit
            {
                ["kod"] = h.kod, ["ad"] = h.ad, ["meslek"] = h.meslek, ["tur"] = h.tur,
                ["seans_sayisi"] = h.seans, ["gecerlilik_gun"] = h.gecerlilik, ["sure_dk"] = h.sure,
                ["fiyat"] = h.fiyat, ["kdv_orani"] = 20, ["gec_iptal_ucret_orani"] = h.iptal, ["gelmeme_ucret_orani"] = h.gelmeme, ["aktif"] = 1,
            });
        }

        // --- Danışanlar ---
        int yil = Saat.Bugun.Year;
        (string anahtar, string adSoyad, string cinsiyet, string dogum, string alan, long sorumlu, long? ikinci,
            string kaynak, string durum, string telefon, Kayit ek)[] dan =
        [
            ("ayse", "Ayşe Demirtaş", "kadin", "1988-04-12", "diyet", dUzman, null,
                "instagram", "aktif", "0532 611 40 28", new Kayit { ["meslek_is"] = "Öğretmen", ["iys_onay"] = 1 }),
            ("burak", "Burak Şahin", "erkek", "1979-09-03", "diyet", dUzman, null,
                "google", "aktif", "0542 318 76 90", new Kayit { ["meslek_is"] = "Mühendis" }),
            ("selin", "Selin Öztürk", "kadin", "1995-01-22", "diyet,psikoloji", dUzman, pUzman,
                "referans", "aktif", "0505 744 12 63", new Kayit { ["meslek_is"] = "Grafik tasarımcı", ["iys_onay"] = 1 }),
            ("gokhan", "Gökhan Yılmaz", "erkek", "1983-06-30", "diyet", dUzman, null,
                "kurum", "aktif", "0532 905 33 17", new Kayit { ["fatura_tipi"] = "kurumsal_stopajli", ["kurum_unvani"] = "Uludağ Tekstil Sanayi A.Ş.", ["kurum_vkn"] = Demo.Vkn(), ["meslek_is"] = "Satış müdürü" }),
            ("derya", "Derya Koç", "kadin", "1991-11-08", "diyet", dUzman, null,
                "hekim_yonlendirme", "aktif", "0553 270 81 44", new Kayit { ["meslek_is"] = "Bankacı" }),
            ("ece", "Ece Aksoy", "kadin", (yil - 16).ToString(Inv) + "-05-14", "diyet", dUzman, null,
                "referans", "aktif", "0539 412 06 75", new Kayit { ["veli_ad_soyad"] = "Nurcan Aksoy", ["veli_telefon"] = "0532 412 06 70", ["veli_tckn"] = Demo.Tckn(), ["meslek_is"] = "Lise öğrencisi" }),
            ("hulya", "Hülya Çelik", "kadin", "1970-02-19", "diyet", yUzman, null,
                "hekim_yonlendirme", "aktif", "0536 818 52 09", new Kayit { ["meslek_is"] = "Emekli" }),
            ("can", "Can Erdem", "erkek", "1998-08-27", "diyet", yUzman, null,
                "instagram", "aktif", "0544 160 97 32", new Kayit { ["meslek_is"] = "Antrenör", ["iys_onay"] = 1 }),
            ("melike", "Melike Arslan", "kadin", "1986-12-01", "diyet", yUzman, null,
                "web_sitesi", "ara_verdi", "0507 655 28 81", new Kayit()),
            ("emre", "Emre Kılıç", "erkek", "1992-03-15", "psikoloji", pUzman, null,
                "google", "aktif", "0530 287 64 15", new Kayit { ["meslek_is"] = "Yazılım geliştirici" }),
            ("zehra", "Zehra Polat", "kadin", "1985-07-21", "psikoloji", pUzman, null,
                "online_platform", "aktif", "0541 933 70 26", new Kayit { ["adres"] = "Ankara (online danışan)" }),
            ("pinar", "Pınar Tekin", "kadin", "1987-10-10", "psikoloji", pUzman, null,
                "referans", "aktif", "0532 774 39 58", new Kayit { ["notlar"] = "Çift seanslarına eşi Okan Tekin ile katılıyor." }),
            ("kerem", "Kerem Aydoğan", "erkek", (yil - 17).ToString(Inv) + "-01-25", "psikoloji", pUzman, null,
                "hekim_yonlendirme", "aktif", "0538 520 14 93", new Kayit { ["veli_ad_soyad"] = "Sibel Aydoğan", ["veli_telefon"] = "0532 520 14 90", ["veli_tckn"] = Demo.Tckn(), ["meslek_is"] = "Lise öğrencisi" }),
            ("nazli", "Nazlı Güneş", "kadin", "1999-04-04", "psikoloji", pUzman, null,
                "instagram", "aktif", "0506 381 45 72", new Kayit { ["meslek_is"] = "Yüksek lisans öğrencisi" }),
            ("serkan", "Serkan Yurt", "erkek", "1976-09-09", "psikoloji", pUzman, null,
                "google", "on_gorusme", "0533 640 82 19", new Kayit()),
            ("tugba", "Tuğba Kara", "kadin", "1993-06-17", "diyet", yUzman, null,
                "instagram", "on_gorusme", "0545 207 66 38", new Kayit()),
        ];
        // Must be set before the loop writes into it, since the struct default left it null.
        st.ClientIds = new();
        // Registration offsets in days, for each client key. The same offsets also date the
        // consents and the diet histories, so each key in the client table needs an entry here, or
        // the indexer throws.
        Dictionary<string, int> kayitGunu = new()
        {
            ["ayse"] = -75, ["burak"] = -58, ["selin"] = -30, ["gokhan"] = -50,
            ["derya"] = -45, ["ece"] = -40, ["hulya"] = -65, ["can"] = -80,
            ["melike"] = -120, ["emre"] = -45, ["zehra"] = -40, ["pinar"] = -60,
            ["kerem"] = -35, ["nazli"] = -30, ["serkan"] = -2, ["tugba"] = -1,
        };
        // Base fields are shared by all clients, and generated contact, id and address values come
        // from the Demo helpers for each one.
        foreach (var d in dan)
        {
            Kayit v = new()
            {
                ["ad_soyad"] = d.adSoyad, ["cinsiyet"] = d.cinsiyet, ["dogum_tarihi"] = d.dogum,
                ["hizmet_alani"] = d.alan, ["sorumlu_uzman_id"] = d.sorumlu, ["ikinci_uzman_id"] = d.ikinci,
                ["kaynak"] = d.kaynak, ["durum"] = d.durum,
                ["telefon"] = d.telefon,
                ["eposta"] = Demo.Eposta(d.adSoyad),
                ["tckn"] = Demo.Tckn(),
                ["adres"] = Demo.Adres("Bursa"),
                ["kayit_tarihi"] = Gun(kayitGunu[d.anahtar]),
                ["acil_kisi"] = Demo.AdSoyad(),
                ["acil_telefon"] = Demo.Telefon(),
            };
            // Per-client extras, such as guardian details for the two minors or corporate invoice
            // fields, are merged in after the shared fields.
            v.Birlestir(d.ek);
            // The saved id is kept under the short key; every later section finds clients only
            // through this map.
            st.ClientIds[d.anahtar] = Kaydet(st.app, "danisan", v);
        }

        // --- Onam kayıtları ---
        string onam = ClinicHelpers.OnamSurumu(st.app);
        // Each client except the skipped one gets a privacy-notice consent. Health consent is left
        // out for two keys, and the service contract is left out for "serkan", so consent coverage
        // differs from client to client.
        foreach (var (kv, id) in st.ClientIds)
        {
            // The "tugba" client gets no consent rows from this loop.
            if (kv.Equals("tugba")) continue;   // Tuğba henüz randevuya gelmedi
            // Consent time is the registration day at 09:30, so consents line up with the
            // registration dates set above.
            string onTarih = Zaman(kayitGunu[kv], "09:30");
            Kaydet(st.app, "onam_kaydi", new Kayit
            {
                ["danisan_id"] = id, ["tur"] = "kvkk_aydinlatma",
                ["metin_surumu"] = kv == "melike" ? "v2025.2" : onam,
                ["onay_yontemi"] = "islak_imza", ["onay_tarihi"] = onTarih,
            });
            // The "emre" and "serkan" keys have no health-data consent row.
            if (!kv.Equals("emre") && !kv.Equals("serkan"))
            {
                Kaydet(st.app, "onam_kaydi", new Kayit
                {
                    ["danisan_id"] = id, ["tur"] = "acik_riza_saglik",
                    ["metin_surumu"] = kv == "melike" ? "v2025.2" : onam,
                    ["onay_yontemi"] = "islak_imza", ["onay_tarihi"] = onTarih,
                });
            }
            // The service contract always uses the current text version, even for "melike", whose
            // other two consents carry the older version string.
            if (!kv.Equals("serkan"))
            {
                Kaydet(st.app, "onam_kaydi", new Kayit
                {
                    ["danisan_id"] = id, ["tur"] = "hizmet_sozlesmesi",
                    ["metin_surumu"] = onam,
                    ["onay_yontemi"] = kv.Equals("zehra") ? "eposta" : "islak_imza",
                    ["onay_tarihi"] = onTarih,
                });
            }
        }
        // Guardian consents are added only for the two clients born 16 and 17 years before the
        // current year, five minutes after their other consents.
        Kaydet(st.app, "onam_kaydi", new Kayit
        {
            ["danisan_id"] = st.ClientIds["ece"], ["tur"] = "veli_onami", ["metin_surumu"] = onam,
            ["onay_yontemi"] = "islak_imza", ["onay_tarihi"] = Zaman(kayitGunu["ece"], "09:35"),
            ["not"] = "Veli Nurcan Aksoy ilk görüşmede imzaladı.",
        });
        Kaydet(st.app, "onam_kaydi", new Kayit
        {
            ["danisan_id"] = st.ClientIds["kerem"], ["tur"] = "veli_onami", ["metin_surumu"] = onam,
            ["onay_yontemi"] = "islak_imza", ["onay_tarihi"] = Zaman(kayitGunu["kerem"], "09:35"),
            ["not"] = "Veli Sibel Aydoğan imzaladı.",
        });
        // Consent for sharing between the two experts, for the one client who has both a diet and
        // a psychology expert.
        Kaydet(st.app, "onam_kaydi", new Kayit
        {
            ["danisan_id"] = st.ClientIds["selin"], ["tur"] = "uzman_paylasim", ["metin_surumu"] = onam,
            ["onay_yontemi"] = "islak_imza", ["onay_tarihi"] = Zaman(-30, "09:40"),
            ["not"] = "Dyt. Elif Kaya ve Uzm. Kl. Psk. Mert Aydın arasında özet paylaşım.",
        });
        // The online client's remote-session consent is given by e-mail and dated at the evening
        // of registration.
        Kaydet(st.app, "onam_kaydi", new Kayit
        {
            ["danisan_id"] = st.ClientIds["zehra"], ["tur"] = "online_mesafeli", ["metin_surumu"] = onam,
            ["onay_yontemi"] = "eposta", ["onay_tarihi"] = Zaman(-40, "20:10"),
        });
        // Commercial-message consent for three clients, dated at 09:45 on each one's registration
        // day.
        foreach (string kv in new[] { "ayse", "selin", "can" })
        {
            Kaydet(st.app, "onam_kaydi", new Kayit
            {
                ["danisan_id"] = st.ClientIds[kv], ["tur"] = "ticari_ileti", ["metin_surumu"] = onam,
                ["onay_yontemi"] = "islak_imza", ["onay_tarihi"] = Zaman(kayitGunu[kv], "09:45"),
            });
        }
        // Here the consent is saved with geri_cekildi set and a withdrawal time 20 days ago, so
        // this client has a consent that was later withdrawn.
        Kaydet(st.app, "onam_kaydi", new Kayit
        {
            ["danisan_id"] = st.ClientIds["melike"], ["tur"] = "ticari_ileti", ["metin_surumu"] = "v2025.2",
            ["onay_yontemi"] = "islak_imza", ["onay_tarihi"] = Zaman(-120, "10:00"),
            ["geri_cekildi"] = 1, ["geri_cekilme_tarihi"] = Zaman(-20, "14:00"),
            ["not"] = "Danışan kampanya mesajı istemediğini bildirdi.",
        });

        // --- Beslenme geçmişi (anamnez) ---
        (string kv, long uzman, long? yazar, string neden, string kronik, string? alerji, string aktivite, int hedef, string aliskanlik)[] anamData =
        [
            ("ayse", dUzman, dKullanici, "Kilo vermek, enerji düşüklüğü", "insulin_direnci", "laktoz", "hafif", 68, "Akşamları atıştırma, öğün atlama"),
            ("burak", dUzman, dKullanici, "Hipertansiyon nedeniyle hekim önerisi, kilo kontrolü", "hipertansiyon", null, "sedanter", 88, "Tuz ve ekmek tüketimi yüksek"),
            ("selin", dUzman, dKullanici, "Duygusal yeme, düzensiz öğünler", "yok", "gluten", "orta", 60, "Stresli dönemlerde tatlı tüketimi"),
            ("gokhan", dUzman, dKullanici, "Kurum sağlık programı, bel çevresi", "yok", "kuruyemis", "hafif", 85, "Dışarıda yemek, iş yemekleri"),
            ("derya", dUzman, dKullanici, "Doğum sonrası beslenme düzeni", "tiroid", null, "hafif", 62, "Emziriyor, öğün sayısı az"),
            ("ece", dUzman, dKullanici, "Sağlıklı kilo kontrolü (veli talebi)", "yok", null, "orta", 55, "Okul kantininden paketli ürün"),
            ("hulya", yUzman, yonetici, "Tip 2 diyabet, kan şekeri dengesi", "diyabet,hipertansiyon", null, "hafif", 70, "Ekmek ve tatlı tüketimi fazla"),
            ("can", yUzman, yonetici, "Kas kütlesi artırma, performans", "yok", null, "yuksek", 86, "Protein alımı düzensiz"),
            ("melike", yUzman, yonetici, "Kilo verme", "pcos", "laktoz", "sedanter", 64, "Gece yeme"),
        ];
        // One diet history for each diet client, dated on the registration day. The breastfeeding
        // field and the referral flag with its note are set only for the "derya" and "hulya" keys;
        // every other entry gets "yok" and 0.
        foreach (var anam in anamData)
        {
            Kaydet(st.app, "anamnez", new Kayit
            {
                ["danisan_id"] = st.ClientIds[anam.kv], ["uzman_id"] = anam.uzman, ["yazar_id"] = anam.yazar,
                ["tur"] = "diyet", ["tarih"] = Gun(kayitGunu[anam.kv]),
                ["basvuru_nedeni"] = anam.neden,
                ["kronik_hastaliklar"] = anam.kronik, ["alerji_intolerans"] = anam.alerji,
                ["gebelik_emzirme"] = anam.kv.Equals("derya") ? "emziren" : "yok",
                ["fiziksel_aktivite"] = anam.aktivite, ["hedef_kilo"] = anam.hedef,
                ["uyku_saat"] = Demo.Sec<decimal>(new[] { 6M, 6.5M, 7M, 7.5M, 8M }),
                ["su_litre"] = Demo.Sec<decimal>(new[] { 1M, 1.5M, 2M }),
                ["beslenme_aliskanliklari"] = anam.aliskanlik,
                ["geriye_donuk_24_saat"] = "Kahvaltı: simit, çay. Öğle: iş yerinde yemek. Akşam: ev yemeği, ekmek. Ara: bisküvi.",
                ["sevk_gerekli"] = anam.kv.Equals("hulya") ? 1 : 0,
                ["sevk_notu"] = anam.kv.Equals("hulya") ? "HbA1c yüksek; ilaç düzenlemesi için endokrinoloji kontrolü önerildi." : null,
            });
        }
        (string kv, string neden, string sure, string risk, int zarar, string onceki, string aile, string psikososyal)[] anamPsk =
        [
            ("emre", "İş stresi, uyku sorunu, kaygı", "6 ay", "dusuk", 0, "Daha önce terapi almamış; ilaç kullanmıyor.", "Anne-baba ayrı, iki kardeşin büyüğü.", "Uzun çalışma saatleri, sosyal destek az."),
            ("zehra", "Panik atak, yaygın kaygı", "2 yıl", "dusuk", 0, "2023'te 8 seans BDT; psikiyatrist kontrolünde SSRI.", "Annede kaygı bozukluğu öyküsü.", "Evli, bir çocuk; işten ayrılmış."),
            ("pinar", "İlişki sorunları, iletişim", "1 yıl", "risk_yok", 0, "Yok.", "Belirgin özellik yok.", "Evli 9 yıl, iki çocuk."),
            ("kerem", "Okul kaygısı, sosyal çekingenlik", "1 yıl", "dusuk", 0, "Okul rehber öğretmeniyle görüşmeler.", "Babada depresyon öyküsü.", "Akran ilişkileri zayıf."),
            ("nazli", "Depresif duygudurum, motivasyon kaybı", "8 ay", "orta", 1, "Üniversitede 3 seans danışmanlık.", "Belirgin değil.", "Tez dönemi, maddi kaygılar; zaman zaman kendine zarar verme düşünceleri, plan yok."),
            ("selin", "Duygusal yeme ve beden algısı", "3 yıl", "risk_yok", 0, "Yok.", "Annede kilo sorunları.", "Yalnız yaşıyor, yoğun iş temposu."),
        ];
        foreach (var anam in anamPsk)
        {
            // Psychology histories always use the psychologist as both expert and author. The
            // "selin" key is dated 20 days ago instead of at registration, since that client began
            // diet work first.
            Kaydet(st.app, "anamnez", new Kayit
            {
                ["danisan_id"] = st.ClientIds[anam.kv], ["uzman_id"] = pUzman, ["yazar_id"] = pKullanici,
                ["tur"] = "psikoloji", ["tarih"] = Gun(anam.kv.Equals("selin") ? -20 : kayitGunu[anam.kv]),
                ["basvuru_nedeni"] = anam.neden, ["sikayet_suresi"] = anam.sure,
                ["risk_taramasi"] = anam.risk, ["kendine_zarar_dusuncesi"] = anam.zarar,
                ["onceki_terapi_ilac"] = anam.onceki, ["aile_oykusu"] = anam.aile,
                ["psikososyal_durum"] = anam.psikososyal,
            });
        }

        // --- Vücut analizleri ---
        (string kv, long uzman, int boy, decimal kilo, decimal haftalikFark, int say, bool erk)[] olcumSimdi =
        [
            ("ayse", dUzman, 165, 81.4M, -0.55M, 6, false),
            ("burak", dUzman, 178, 97.8M, -0.6M, 5, true),
            ("selin", dUzman, 168, 66.2M, -0.3M, 3, false),
            ("gokhan", dUzman, 181, 96.5M, -0.5M, 4, true),
            ("derya", dUzman, 163, 70.8M, -0.35M, 4, false),
            ("ece", dUzman, 160, 63.5M, -0.2M, 3, false),
            ("hulya", yUzman, 158, 79.9M, -0.45M, 5, false),
            ("can", yUzman, 182, 80.2M, 0.35M, 6, true),
            ("melike", yUzman, 166, 74.0M, -0.4M, 4, false),
        ];
        // For each client, say measurements are spread across time, oldest first, and the given
        // weight is the starting value at iteration 0.
        foreach (var (kv, uzman, boy, kilo, haftalikFark, say, erk) in olcumSimdi)
        {
            for (int iter = 0; iter < say; iter++)
            {
                // The "melike" key is measured every 21 days starting 120 days ago (-120, -99,
                // -78, -57 for four visits). Everyone else is measured every 14 days ending near
                // today, less a small random offset: with say = 6, iteration 0 falls about 70 days
                // back and iteration 5 about today.
                int fark = kv.Equals("melike") ? -120 + iter * 21 : -14 * (say - 1 - iter) - (int)Demo.Sayi(0, 2);
                // Weight changes by twice the weekly change per visit, plus up to ±0.3 kg of
                // noise, rounded to one decimal. For example, 81.4 with -0.55 at iteration 5 gives
                // about 75.9.
                decimal k = ClinicHelpers.Yuvarla(kilo + haftalikFark * 2 * iter + Demo.Ondalik(-0.3M, 0.3M, 1), 1);
                // Waist scales with height and with the weight ratio to the start: 0.52 × 165 × 1
                // ≈ 85.8 cm at the first visit. Hip is derived from the waist on the next line.
                decimal bel = ClinicHelpers.Yuvarla((erk ? 0.55M : 0.52M) * boy * (k / kilo), 1);
                // Lab values, height and the note are filled only on the first visit; later visits
                // leave them null. Blood sugar and HbA1c are fixed for the "hulya" key and random
                // for everyone else.
                Kayit v = new()
                {
                    ["danisan_id"] = st.ClientIds[kv], ["uzman_id"] = uzman, ["tarih"] = Gun(fark),
                    ["kilo_kg"] = k, ["boy_cm"] = iter == 0 ? boy : null, ["bel_cm"] = bel,
                    ["kalca_cm"] = ClinicHelpers.Yuvarla(bel / (erk ? 0.93M : 0.82M), 1),
                    ["yag_yuzde"] = ClinicHelpers.Yuvarla((erk ? 26M : 34M) - iter * 0.6M, 1),
                    ["kas_kg"] = ClinicHelpers.Yuvarla(k * (erk ? 0.42M : 0.36M), 1),
                    ["su_yuzde"] = ClinicHelpers.Yuvarla((erk ? 52M : 47M) + iter * 0.3M, 1),
                    ["visseral_yag"] = erk ? 12 - iter : 8,
                    ["cihaz_bmh_kcal"] = (long)ClinicHelpers.Yuvarla((erk ? 22M : 20.5M) * k, 0),
                    ["aclik_glukoz"] = iter == 0 ? (kv.Equals("hulya") ? 162L : Demo.Sayi(84, 104)) : null,
                    ["hba1c"] = iter == 0 && kv.Equals("hulya") ? 7.8M : null,
                    ["ldl"] = iter == 0 ? Demo.Sayi(95, 160) : null,
                    ["tsh"] = iter == 0 ? Demo.Ondalik(1.1M, 3.8M, 2) : null,
                    ["d_vitamini"] = iter == 0 ? Demo.Ondalik(9, 32, 1) : null,
                    ["b12"] = iter == 0 ? Demo.Sayi(180, 520) : null,
                    ["not"] = iter == 0 ? "Başlangıç ölçümü (vücut analiz cihazı)" : null,
                };
                // Each measurement is saved as its own row, so a client with say = 6 gets six
                // rows.
                Kaydet(st.app, "olcum", v);
            }
        }

        // --- Paket satışları ---
        Dictionary<string, long> satislar = new();
        (string kv, string hizmet, long uzman, int satisGunu, int indirim)[] pkSatis =
        [
            ("ayse", "dyt_p8", dUzman, -70, 500),
            ("burak", "dyt_p4", dUzman, -55, 0),
            ("selin", "dyt_p4", dUzman, -20, 0),
            ("hulya", "dyt_p8", yUzman, -60, 0),
            ("can", "dyt_p4", yUzman, -75, 200),
            ("emre", "psk_p6", pUzman, -40, 0),
            ("nazli", "psk_p6", pUzman, -27, 1000),
        ];
        // One sale for each listed client, stored in satislar under the client key; a second sale
        // for the same key would replace the first in the map. The discount note is added only
        // when the discount is not zero.
        foreach (var (kv, hizmet, uzman, satisGunu, indirim) in pkSatis)
        {
            satislar[kv] = Kaydet(st.app, "paket_satis", new Kayit
            {
                ["danisan_id"] = st.ClientIds[kv], ["hizmet_id"] = hizmetler[hizmet], ["uzman_id"] = uzman,
                ["satis_tarihi"] = Gun(satisGunu), ["indirim_tutari"] = indirim, ["not"] = indirim != 0 ? "Peşin ödeme indirimi" : null,
            });
        }

        // --- Randevular ---
        List<(Kayit, string)> gecmisSeans = [];
        (string kv, long uzman, int isoGun, string saat, int aralik, int geriGun, int ileriGun,
            string ilkHizmet, string kontrolHizmet, string? paket, Dictionary<int, string> durumlar, string yer, string? oda)[] rndList =
        [
            ("ayse", dUzman, 1, "10:00", 14, 70, 14, "dyt_ilk", "dyt_kontrol", "ayse", new(), "ofis", "oda_1"),
            ("burak", dUzman, 2, "10:00", 14, 56, 14, "dyt_ilk", "dyt_kontrol", "burak", new(), "ofis", "oda_1"),
            ("selin", dUzman, 3, "11:00", 14, 28, 14, "dyt_ilk", "dyt_kontrol", "selin", new(), "ofis", "oda_1"),
            ("gokhan", dUzman, 4, "10:00", 14, 49, 14, "dyt_ilk", "dyt_kontrol", null, new() { [1] = "iptal" }, "ofis", "oda_1"),
            ("derya", dUzman, 5, "10:00", 14, 42, 14, "dyt_ilk", "dyt_kontrol", null, new(), "ofis", "oda_1"),
            ("ece", dUzman, 1, "15:30", 14, 40, 14, "dyt_ilk", "dyt_kontrol", null, new(), "ofis", "oda_1"),
            ("hulya", yUzman, 2, "11:00", 14, 60, 14, "dyt_ilk", "dyt_kontrol", "hulya", new(), "ofis", "oda_3"),
            ("can", yUzman, 3, "14:00", 21, 76, 14, "dyt_ilk", "dyt_kontrol", "can", new(), "ofis", "oda_3"),
            ("melike", yUzman, 4, "15:00", 21, 120, -45, "dyt_ilk", "dyt_kontrol", null, new() { [2] = "gelmedi" }, "ofis", "oda_3"),
            ("emre", pUzman, 1, "11:00", 7, 42, 14, "psk_ilk", "psk_seans", "emre", new() { [3] = "gelmedi" }, "ofis", "oda_2"),
            ("zehra", pUzman, 2, "13:00", 7, 40, -1, "psk_ilk", "psk_online", null, new() { [2] = "gec_iptal" }, "online", null),
            ("pinar", pUzman, 3, "15:00", 14, 60, 14, "psk_ilk", "psk_cift", null, new(), "ofis", "oda_2"),
            ("kerem", pUzman, 4, "14:00", 7, 35, 14, "psk_ilk", "psk_seans", null, new() { [2] = "gelmedi" }, "ofis", "oda_2"),
            ("nazli", pUzman, 5, "11:00", 7, 28, 14, "psk_ilk", "psk_seans", "nazli", new(), "ofis", "oda_2"),
        ];
        // For each client, appointments are generated every aralik days, on one fixed weekday and
        // time, from geriGun days back to ileriGun days ahead. A negative ileriGun ends the series
        // in the past.
        foreach (var (kv, uzman, isoGun, saat, aralik, geriGun, ileriGun, ilkHizmet, kontrolHizmet, paket, durumlar, yer, oda) in rndList)
        {
            // The start goes back geriGun days and then moves forward one day at a time until
            // Tr.IsoGun matches the configured day, so the first appointment can fall up to six
            // days after that starting point.
            DateTime dt = Saat.Bugun.AddDays(-geriGun);
            while (Tr.IsoGun(dt) != isoGun) dt = dt.AddDays(1);
            DateTime sonGun = Saat.Bugun.AddDays(ileriGun);
            // sira counts the appointments in the series; 0 is the first meeting, and it also keys
            // the status overrides in durumlar.
            int sira = 0;
            while (dt <= sonGun)
            {
                string baslangic = dt.ToString("yyyy-MM-dd", Inv) + " " + saat + ":00";
                // The text just built is always in a form Cevir.Tarih parses, so the
                // null-forgiving Value is used directly.
                DateTime bs = Cevir.Tarih(baslangic)!.Value;
                // Compared with the current time, not the day, so a slot earlier today already
                // counts as past.
                bool gecmis = bs < Saat.Simdi;
                // Past slots get the override for their position or "geldi". Future slots
                // alternate: odd positions "onaylandi", even ones "planlandi". For example, an
                // override of 3 = "gelmedi" marks only the fourth meeting as a no-show.
                string durum = gecmis
                    ? (durumlar.TryGetValue(sira, out string? ozel) ? ozel : "geldi")
                    : sira % 2 == 1 ? "onaylandi" : "planlandi";
                // The first meeting is never charged to the package; from the second one on,
                // clients with a sale use it.
                long? paketId = sira > 0 && paket is not null ? satislar[paket] : null;
                Kayit kayit = new()
                {
                    ["danisan_id"] = st.ClientIds[kv], ["uzman_id"] = uzman,
                    ["hizmet_id"] = sira == 0 ? hizmetler[ilkHizmet] : paketId is not null ? null : hizmetler[kontrolHizmet],
                    ["paket_satis_id"] = paketId, ["baslangic"] = baslangic,
                    ["yer"] = yer, ["oda"] = oda, ["durum"] = durum,
                };
                // The link suffix is the first 10 hex characters of the MD5 of the key plus "oda",
                // the same value the separate recurring online appointment below builds, so both
                // use one meeting room.
                if (yer == "online") kayit["gorusme_linki"] = "https://meet.jit.si/denge-" + Md5(kv + "oda")[..10];
                // Both cancel kinds are stored as "iptal"; the only difference kept is timing: a
                // late cancel is dated 3 hours before the start, a normal one 3 days before, each
                // with its own reason.
                if (durum is "iptal" or "gec_iptal")
                {
                    kayit["durum"] = "iptal";
                    kayit["iptal_zamani"] = ClinicHelpers.Zaman(durum == "gec_iptal" ? bs.AddHours(-3) : bs.AddDays(-3));
                    kayit["iptal_nedeni"] = durum == "gec_iptal" ? "Son dakika iş toplantısı" : "Şehir dışı seyahat";
                }
                // If a packaged slot fails to save, RandevuKaydet retries it without the package
                // under the control service.
                long? randevu = RandevuKaydet(ref st, kayit, hizmetler[kontrolHizmet]);
                if (randevu is not null && gecmis)
                {
                    // The saved row is read back instead of keeping the built record, so the later
                    // payment and note loops see stored columns such as tahakkuk_tutari that this
                    // Kayit never set.
                    Kayit? okunan = st.app.Bul("randevu", randevu.Value);
                    if (okunan is not null) gecmisSeans.Add((okunan, kv));
                }
                sira++;
                // Advancing by aralik keeps the weekday, since every interval used is a multiple
                // of seven.
                dt = dt.AddDays(aralik);
            }
        }
        // A weekly appointment three days ahead with tekrar_adet 4, using the same meeting-link
        // suffix as the generated series; with no package, a failed save just returns null.
        RandevuKaydet(ref st, new Kayit
        {
            ["danisan_id"] = st.ClientIds["zehra"], ["uzman_id"] = pUzman, ["hizmet_id"] = hizmetler["psk_online"],
            ["baslangic"] = Zaman(3, "13:00"),
            ["yer"] = "online", ["gorusme_linki"] = "https://meet.jit.si/denge-" + Md5("zehraoda")[..10],
            ["tekrar"] = "haftalik", ["tekrar_adet"] = 4, ["durum"] = "planlandi",
        }, null);
        RandevuKaydet(ref st, new Kayit
        {
            ["danisan_id"] = st.ClientIds["derya"], ["uzman_id"] = dUzman, ["hizmet_id"] = hizmetler["dyt_kontrol"],
            ["baslangic"] = Zaman(0, "17:00"),
            ["yer"] = "ofis", ["oda"] = "oda_1", ["durum"] = "onaylandi",
        }, null);
        // A packaged appointment later today; if saving with the package fails, the retry drops it
        // and uses the individual-session service.
        RandevuKaydet(ref st, new Kayit
        {
            ["danisan_id"] = st.ClientIds["nazli"], ["uzman_id"] = pUzman, ["paket_satis_id"] = satislar["nazli"],
            ["baslangic"] = Zaman(0, "17:30"),
            ["yer"] = "ofis", ["oda"] = "oda_2", ["durum"] = "planlandi",
        }, hizmetler["psk_seans"]);
        RandevuKaydet(ref st, new Kayit
        {
            ["danisan_id"] = st.ClientIds["hulya"], ["uzman_id"] = yUzman, ["hizmet_id"] = hizmetler["dyt_kontrol"],
            ["baslangic"] = Zaman(0, "16:30"),
            ["yer"] = "ofis", ["oda"] = "oda_3", ["durum"] = "planlandi",
        }, null);
        RandevuKaydet(ref st, new Kayit
        {
            ["danisan_id"] = st.ClientIds["ece"], ["uzman_id"] = dUzman, ["hizmet_id"] = hizmetler["dyt_kontrol"],
            ["baslangic"] = Zaman(1, "17:00"),
            ["yer"] = "ofis", ["oda"] = "oda_1", ["durum"] = "planlandi",
        }, null);
        // First meeting for the pre-interview client tomorrow, carrying a note that a phone
        // pre-interview took place.
        RandevuKaydet(ref st, new Kayit
        {
            ["danisan_id"] = st.ClientIds["serkan"], ["uzman_id"] = pUzman, ["hizmet_id"] = hizmetler["psk_ilk"],
            ["baslangic"] = Zaman(1, "17:30"),
            ["yer"] = "ofis", ["oda"] = "oda_2", ["durum"] = "planlandi", ["not"] = "Telefonla ön görüşme yapıldı.",
        }, null);
        RandevuKaydet(ref st, new Kayit
        {
            ["danisan_id"] = st.ClientIds["can"], ["uzman_id"] = yUzman, ["hizmet_id"] = hizmetler["dyt_kontrol"],
            ["baslangic"] = Zaman(1, "16:30"),
            ["yer"] = "ofis", ["oda"] = "oda_3", ["durum"] = "onaylandi",
        }, null);
        // The only appointment for the "tugba" key, two days ahead, matching that client's missing
        // consents.
        RandevuKaydet(ref st, new Kayit
        {
            ["danisan_id"] = st.ClientIds["tugba"], ["uzman_id"] = yUzman, ["hizmet_id"] = hizmetler["dyt_ilk"],
            ["baslangic"] = Zaman(2, "16:00"),
            ["yer"] = "ofis", ["oda"] = "oda_3", ["durum"] = "planlandi",
        }, null);

        // --- Tahsilatlar ---
        // Kesim sınırından önceki tahsilatların makbuzu kesilmiş sayılır
        st.esmm = 0;
        // Set to the date four days back, before any TahsilatKaydet call, so payments older than
        // that get receipt numbers while the ones in the last four days stay "kesilecek".
        st.kesimSiniri = Gun(-4);
        // Package payments are linked to the sale but not to an appointment; for this key the two
        // payments add up to 5500 across two methods.
        TahsilatKaydet(ref st, "ayse", dUzman, Gun(-70), 3000M, satislar["ayse"], null, "nakit");
        TahsilatKaydet(ref st, "ayse", dUzman, Gun(-40), 2500M, satislar["ayse"], null, "havale_eft");
        TahsilatKaydet(ref st, "burak", dUzman, Gun(-55), 3200M, satislar["burak"], null, "kredi_karti");
        TahsilatKaydet(ref st, "selin", dUzman, Gun(-20), 1600M, satislar["selin"], null, "kredi_karti");
        TahsilatKaydet(ref st, "hulya", yUzman, Gun(-60), 6000M, satislar["hulya"], null, "havale_eft");
        TahsilatKaydet(ref st, "can", yUzman, Gun(-75), 3000M, satislar["can"], null, "nakit");
        TahsilatKaydet(ref st, "emre", pUzman, Gun(-40), 7000M, satislar["emre"], null, "kredi_karti");
        // Dated two days back, after the cut-off, so this is the one package payment left without
        // a receipt.
        TahsilatKaydet(ref st, "emre", pUzman, Gun(-2), 6500M, satislar["emre"], null, "kredi_karti");
        TahsilatKaydet(ref st, "nazli", pUzman, Gun(-27), 12500M, satislar["nazli"], null, "havale_eft");

        // Paketsiz geçmiş seansların tahsilatları
        foreach ((Kayit rndv, string kv) in gecmisSeans)
        {
            // Packaged sessions were already paid through the package sales, so only unpackaged
            // past sessions go on.
            if (!Cevir.Bos(rndv["paket_satis_id"])) continue;
            // Sessions with no positive accrued amount are skipped; cancelled or no-show rows are
            // charged only when the stored accrual is above zero.
            if (rndv.Ondalik("tahakkuk_tutari") <= 0) continue;
            // Kerem ve Melike'nin gelmediği seanslar tahsil edilmez
            if (kv == "kerem" && rndv.Metin("durum") == "gelmedi") continue;
            // No-shows by these two keys are skipped even when a charge was accrued.
            if (kv == "melike" && rndv.Metin("durum") == "gelmedi") continue;

            // The corporate client pays as "kurum_odemesi" and the online client as "online_link";
            // everyone else gets a pick from four options in which "kredi_karti" is listed twice.
            string odeme = kv == "gokhan" ? "kurum_odemesi" : kv == "zehra" ? "online_link" : Demo.Sec(new[] { "kredi_karti", "kredi_karti", "nakit", "havale_eft" });
            // The payment uses the appointment's expert, day, accrued amount and id, so each one
            // is tied back to the session it pays for.
            TahsilatKaydet(ref st, kv, rndv.Tam("uzman_id"), ClinicHelpers.Gun(rndv.Metin("baslangic")), rndv.Ondalik("tahakkuk_tutari"), null, rndv.Id, odeme);
        }

        // --- Diyet şablonları ---
        st.besin = st.app.Db.Satirlar("SELECT `id`, `ad`, `olcu_gram`, `enerji_kcal_100g` FROM `besin`")
            .GroupBy(x => x.Metin("ad")).ToDictionary(g => g.Key, g => g.First());
        // Rows are grouped by name and the first of each group is kept, so duplicate food names do
        // not make ToDictionary throw. Items with alternative "b" are a second option for the same
        // meal.
        List<Kayit> menu = [
            Kalem(ref st, "kahvalti", "Yumurta (haşlanmış)", 1),
            Kalem(ref st, "kahvalti", "Beyaz peynir (tam yağlı)", 1),
            Kalem(ref st, "kahvalti", "Tam buğday ekmeği", 2),
            Kalem(ref st, "kahvalti", "Domates", 1),
            Kalem(ref st, "kahvalti", "Salatalık", 1),
            Kalem(ref st, "kahvalti", "Siyah zeytin", 5),
            Kalem(ref st, "kahvalti", "Yulaf ezmesi", 4, "b"),
            Kalem(ref st, "kahvalti", "Süt (yarım yağlı)", 1, "b"),
            Kalem(ref st, "kahvalti", "Çilek", 1, "b"),
            Kalem(ref st, "kahvalti", "Ceviz içi", 2, "b"),
            Kalem(ref st, "ara_1", "Elma", 1),
            Kalem(ref st, "ara_1", "Çiğ badem", 10),
            Kalem(ref st, "ogle", "Tavuk göğsü (ızgara)", 4),
            Kalem(ref st, "ogle", "Bulgur pilavı", 4),
            Kalem(ref st, "ogle", "Mevsim salata (yağsız)", 1),
            Kalem(ref st, "ogle", "Zeytinyağı", 1),
            Kalem(ref st, "ogle", "Kuru fasulye yemeği", 6, "b"),
            Kalem(ref st, "ogle", "Bulgur pilavı", 3, "b"),
            Kalem(ref st, "ogle", "Yoğurt (yarım yağlı)", 1, "b"),
            Kalem(ref st, "ara_2", "Kefir", 1),
            Kalem(ref st, "ara_2", "Muz", 0.5M),
            Kalem(ref st, "aksam", "Zeytinyağlı taze fasulye", 1),
            Kalem(ref st, "aksam", "Yoğurt (yarım yağlı)", 1),
            Kalem(ref st, "aksam", "Tam buğday ekmeği", 1),
            Kalem(ref st, "aksam", "Mercimek çorbası", 1),
        ];
        // The template is saved together with its items through Kaydet's item list; plans for
        // clients are copied from it later.
        long sablon = Kaydet(st.app, "diyet_plani", new Kayit
        {
            ["sablon_mu"] = 1, ["sablon_adi"] = "1500 kcal dengeli kilo verme", ["uzman_id"] = dUzman,
            ["plan_turu"] = "kilo_verme", ["yontem"] = "gunluk_menu", ["hedef_kcal"] = 1500,
            ["protein_yuzde"] = 20, ["karbonhidrat_yuzde"] = 50, ["yag_yuzde"] = 30, ["su_hedefi_litre"] = 2.5M,
            ["durum"] = "onayli",
            ["genel_oneriler"] = "Günde en az 2,5 litre su için.\nÖğün atlamayın; ana öğünler arasında 3-4 saat bırakın.\nTuz yerine baharat ve limon kullanın.\nHaftada en az 150 dakika tempolu yürüyüş yapın.",
        }, menu);
        // Each item's amount is multiplied by 1.2 before rounding with YarimYuvarla, so 4 becomes
        // 4.8 before it is rounded. Energy and portion fields stay as they were.
        List<Kayit> menuKoruma = menu.Select(k => k.Kopya().Birlestir(new Kayit
        {
            ["miktar"] = Cevir.DoubleOndalik(ClinicHelpers.YarimYuvarla(Cevir.Double(k["miktar"]) * 1.2)),
        })).ToList();
        // The maintenance template uses the scaled items and a 1650 kcal target and is owned by
        // the third expert, while the first template belongs to the diet expert.
        long sablonKoruma = Kaydet(st.app, "diyet_plani", new Kayit
        {
            ["sablon_mu"] = 1, ["sablon_adi"] = "1650 kcal dengeli koruma", ["uzman_id"] = yUzman,
            ["plan_turu"] = "koruma", ["yontem"] = "gunluk_menu", ["hedef_kcal"] = 1650,
            ["protein_yuzde"] = 20, ["karbonhidrat_yuzde"] = 50, ["yag_yuzde"] = 30, ["su_hedefi_litre"] = 2.5M,
            ["durum"] = "onayli",
            ["genel_oneriler"] = "Günde en az 2,5 litre su için.\nÖğün atlamayın; ana öğünler arasında 3-4 saat bırakın.\nTuz yerine baharat ve limon kullanın.\nHaftada en az 150 dakika tempolu yürüyüş yapın.",
        }, menuKoruma);

        // Diyet planları
        long aysePlan = PlanOlustur(ref st, "ayse", sablon, dUzman, "kilo_verme", -0.5, -56, -28, "yayinlandi", new() { ["alerji_onay"] = 1 });
        // Makes a new version of the plan just published; the next save gives the new version a
        // start 14 days back, a check in two days and published status.
        long aysePlanYeni = ClinicHelpers.YeniVersiyon(st.app, aysePlan);
        st.app.Kaydet("diyet_plani", new Kayit { ["baslangic"] = Gun(-14), ["kontrol_tarihi"] = Gun(2), ["durum"] = "yayinlandi", ["alerji_onay"] = 1 }, aysePlanYeni, null, KaydetSecenek.SessizSecenek);
        // Weight-loss plans can use the maintenance template; the target kcal is still computed
        // per client in PlanOlustur.
        PlanOlustur(ref st, "burak", sablonKoruma, dUzman, "kilo_verme", -0.5, -42, -1, "yayinlandi");
        PlanOlustur(ref st, "gokhan", sablonKoruma, dUzman, "kilo_verme", -0.5, -35, 5, "yayinlandi", new() { ["alerji_onay"] = 1 });
        PlanOlustur(ref st, "derya", sablon, dUzman, "gebelik_emzirme", 0, -30, 12, "yayinlandi", new() { ["alerji_onay"] = 1 });
        // A null status leaves this plan in whatever state SablondanPlan gives it, unlike the
        // published ones.
        PlanOlustur(ref st, "selin", sablon, dUzman, "kilo_verme", -0.25, 0, 14, null);
        // A positive weekly target of 0.25 kg, saved as "onayli" instead of published.
        PlanOlustur(ref st, "can", sablonKoruma, yUzman, "sporcu", 0.25, -21, 3, "onayli");
        // A weekly menu: items for "g1" and "g2" alternate by day code, while the night snack uses
        // "her_gun", so it applies on every day.
        var hulyaMenu = new List<Kayit>
        {
            Kalem(ref st, "kahvalti", "Yumurta (haşlanmış)", 1, "a", "g1"),
            Kalem(ref st, "kahvalti", "Lor peyniri", 2, "a", "g1"),
            Kalem(ref st, "kahvalti", "Çavdar ekmeği", 1, "a", "g1"),
            Kalem(ref st, "kahvalti", "Domates", 1, "a", "g1"),
            Kalem(ref st, "ogle", "Nohut (haşlanmış)", 4, "a", "g1"),
            Kalem(ref st, "ogle", "Mevsim salata (yağsız)", 1, "a", "g1"),
            Kalem(ref st, "ogle", "Zeytinyağı", 1, "a", "g1"),
            Kalem(ref st, "ogle", "Yoğurt (yarım yağlı)", 1, "a", "g1"),
            Kalem(ref st, "ara_2", "Elma", 1, "a", "g1"),
            Kalem(ref st, "ara_2", "Ceviz içi", 2, "a", "g1"),
            Kalem(ref st, "aksam", "Somon (ızgara)", 1, "a", "g1"),
            Kalem(ref st, "aksam", "Brokoli (haşlanmış)", 1, "a", "g1"),
            Kalem(ref st, "aksam", "Bulgur pilavı", 3, "a", "g1"),
            Kalem(ref st, "kahvalti", "Beyaz peynir (tam yağlı)", 1, "a", "g2"),
            Kalem(ref st, "kahvalti", "Yulaf ezmesi", 3, "a", "g2"),
            Kalem(ref st, "kahvalti", "Süt (yarım yağlı)", 1, "a", "g2"),
            Kalem(ref st, "kahvalti", "Ceviz içi", 1, "a", "g2"),
            Kalem(ref st, "ogle", "Tavuk göğsü (ızgara)", 3, "a", "g2"),
            Kalem(ref st, "ogle", "Kinoa (haşlanmış)", 3, "a", "g2"),
            Kalem(ref st, "ogle", "Mevsim salata (yağsız)", 1, "a", "g2"),
            Kalem(ref st, "ogle", "Zeytinyağı", 1, "a", "g2"),
            Kalem(ref st, "ara_2", "Kefir", 1, "a", "g2"),
            Kalem(ref st, "ara_2", "Çiğ badem", 8, "a", "g2"),
            Kalem(ref st, "aksam", "Ispanak yemeği (kıymasız)", 1, "a", "g2"),
            Kalem(ref st, "aksam", "Yoğurt (yarım yağlı)", 1, "a", "g2"),
            Kalem(ref st, "aksam", "Çavdar ekmeği", 1, "a", "g2"),
            Kalem(ref st, "gece", "Süt (yarım yağlı)", 1, "a", "her_gun"),
        };
        // Saved as a draft with its items, directly rather than through a template, and published
        // by the next save on its id.
        long hulyaPlan = Kaydet(st.app, "diyet_plani", new Kayit
        {
            ["danisan_id"] = st.ClientIds["hulya"], ["uzman_id"] = yUzman, ["plan_turu"] = "diyabet_insulin",
            ["yontem"] = "haftalik_menu", ["baslangic"] = Gun(-21), ["kontrol_tarihi"] = Gun(1),
            ["haftalik_hedef_kg"] = -0.5M, ["hedef_kcal"] = EnerjiHedefi(ref st, st.ClientIds["hulya"], -0.5), ["protein_yuzde"] = 25, ["karbonhidrat_yuzde"] = 45,
            ["yag_yuzde"] = 30, ["su_hedefi_litre"] = 2,
            ["genel_oneriler"] = "Basit şekerden (şeker, bal, reçel, meyve suyu) kaçının.\nKarbonhidratları her öğüne eşit dağıtın; ekmek değişimini aşmayın.\nAkşam yemeğinden sonra 20 dakika yürüyün.\nKan şekerinizi hekiminizin önerdiği sıklıkta ölçün.",
            ["durum"] = "taslak",
        }, hulyaMenu);
        st.app.Kaydet("diyet_plani", new Kayit { ["durum"] = "yayinlandi" }, hulyaPlan, null, KaydetSecenek.SessizSecenek);

        // --- Seans notları ---
        Dictionary<string, string[]> notMetinleri = new()
        {
            ["emre"] = ["soap", "İş yükünün arttığını, uykuya dalmakta zorlandığını anlatıyor.", "Göz teması iyi, konuşma hızlı; kaygılı görünüm.", "İşle ilişkili yaygın kaygı belirtileri; uyku hijyeni bozulmuş.", "Uyku günlüğü, nefes egzersizi; bir sonraki seansta otomatik düşünceler."],
            ["zehra"] = ["soap", "Bu hafta iki kez çarpıntı ve nefes darlığı yaşadığını, dışarı çıkmaktan kaçındığını belirtiyor.", "Online görüşme; ortam sakin, ilgili ve işbirlikçi.", "Panik döngüsü belirgin; kaçınma davranışı sürüyor.", "İnterosoptif maruz bırakma hazırlığı, panik günlüğü."],
            ["pinar"] = ["serbest", "Çift seansı: iletişimde suçlama dili, ev içi görev paylaşımında çatışma. \"Ben dili\" alıştırması yapıldı; haftalık 20 dakikalık konuşma zamanı önerildi."],
            ["kerem"] = ["serbest", "Okul sunumu öncesi yoğun kaygı. Kaygı merdiveni oluşturuldu; sınıfta söz alma ilk basamak. Veli ile seans sonu 5 dakika genel bilgilendirme yapıldı (içerik paylaşılmadı)."],
            ["nazli"] = ["soap", "Motivasyon kaybı, sabahları yataktan çıkmakta zorlanma; zaman zaman \"her şey anlamsız\" düşünceleri.", "Duygudurum çökkün, psikomotor yavaşlama hafif.", "Orta düzey depresif belirtiler; risk değerlendirmesi yapıldı, aktif plan yok.", "Güvenlik planı güncellendi, davranışsal aktivasyon çizelgesi; psikiyatri değerlendirmesi önerildi."],
        };
        // Counts the attended psychology sessions per client so that each client gets at most
        // three notes, in the order the sessions were collected.
        Dictionary<string, int> notSayisi = new();
        foreach ((Kayit rndv, string kv) in gecmisSeans)
        {
            // Only attended sessions with the psychologist get notes; diet appointments and
            // no-shows are skipped.
            if (rndv.Metin("durum") != "geldi" || rndv.Tam("uzman_id") != pUzman) continue;
            // Clients with no prepared note text get no session notes at all.
            if (!notMetinleri.TryGetValue(kv, out string[]? dizi)) continue;
            notSayisi[kv] = notSayisi.TryGetValue(kv, out int s) ? s + 1 : 1;
            if (notSayisi[kv] > 3) continue;   // danışan başına en fazla 3 seans notu
            // If the stored start cannot be parsed, the current time is used as the base.
            DateTime bs = Cevir.Tarih(rndv["baslangic"]) ?? Saat.Simdi;
            DateTime dt = bs.AddMinutes(50);
            Kayit kayit = new()
            {
                ["danisan_id"] = st.ClientIds[kv], ["randevu_id"] = rndv.Id, ["uzman_id"] = pUzman, ["yazar_id"] = pKullanici,
                // Not, seans başlangıcından 50 dakika sonra yazılmış sayılır
                ["tarih"] = ClinicHelpers.Zaman(dt),
                ["format"] = dizi[0], ["risk_degerlendirmesi"] = kv.Equals("nazli") ? "orta" : "yok",
                ["odev"] = kv.Equals("pinar") ? "Haftada iki akşam 20 dakika telefonsuz konuşma zamanı." : "Günlük duygu-düşünce kaydı tutmak.",
                ["sonraki_seans_hedefi"] = "Ödevin gözden geçirilmesi",
                ["kilitli"] = dt < Saat.Simdi.AddHours(-72) ? 1 : 0,
            };
            // The first element picks the format: "soap" rows fill four fields from elements 1 to
            // 4, and the other format puts element 1 into icerik.
            if (dizi[0] == "soap")
            {
                kayit["subjektif"] = dizi[1];
                kayit["objektif"] = dizi[2];
                kayit["degerlendirme"] = dizi[3];
                kayit["plan"] = dizi[4];
            }
            else
            {
                kayit["icerik"] = dizi[1];
            }
            // The extra note is added only to the first note counted for the "emre" key.
            if (kv.Equals("emre") && notSayisi[kv] == 1) kayit["ek_not"] = "Danışan e-postayla uyku günlüğünü iletti; değerlendirme bir sonraki seansta.";
            Kaydet(st.app, "seans_notu", kayit);
        }
        // Ek görüşme
        Kaydet(st.app, "seans_notu", new Kayit
        {
            ["danisan_id"] = st.ClientIds["nazli"], ["uzman_id"] = pUzman, ["yazar_id"] = pKullanici,
            ["tarih"] = ClinicHelpers.Zaman(Saat.Simdi.AddHours(-56)), ["format"] = "serbest",
            ["icerik"] = "Ek görüşme: tez danışmanıyla yaşanan gerginlik sonrası destek. Güvenlik planı hatırlatıldı.",
            ["risk_degerlendirmesi"] = "dusuk", ["kilitli"] = 0,
        });
        // A phone-call note 20 hours old, tied to no appointment and left unlocked.
        Kaydet(st.app, "seans_notu", new Kayit
        {
            ["danisan_id"] = st.ClientIds["emre"], ["uzman_id"] = pUzman, ["yazar_id"] = pKullanici,
            ["tarih"] = ClinicHelpers.Zaman(Saat.Simdi.AddHours(-20)), ["format"] = "serbest",
            ["icerik"] = "Telefon görüşmesi: randevu saatini sordu, uyku düzeninde iyileşme bildirdi.",
            ["kilitli"] = 0,
        });

        // Diyetisyen seans notları
        (string kv, long uzman, long? yazar, int gun, string icerik)[] diyetNotlari =
        [
            ("ayse", dUzman, dKullanici, -14, "Akşam atıştırması azaldı; haftalık 0,5 kg kayıp hedefte. Su tüketimi artırıldı."),
            ("hulya", yUzman, yonetici, -7, "Açlık kan şekeri ölçümleri 120-140 aralığında; ekmek değişimi korunacak. Yürüyüş düzenli."),
            ("can", yUzman, yonetici, -13, "Antrenman sonrası protein ara öğünü eklendi; kas kütlesi artışı sürüyor."),
        ];
        // Diet follow-up notes are written at 11:00 on the given day and are always locked,
        // whatever their age; two of them use the possibly null admin user as author.
        foreach (var nb in diyetNotlari)
        {
            Kaydet(st.app, "seans_notu", new Kayit
            {
                ["danisan_id"] = st.ClientIds[nb.kv], ["uzman_id"] = nb.uzman, ["yazar_id"] = nb.yazar, ["tarih"] = Zaman(nb.gun, "11:00"),
                ["format"] = "diyet_kontrol", ["icerik"] = nb.icerik, ["kilitli"] = 1,
            });
        }

        // --- Ölçekler ---
        (string kv, string olcek, int gun, string cevap)[] olcekler = [
            ("emre", "phq9", -42, "2,2,3,2,1,2,2,1,0"),
            ("emre", "gad7", -42, "2,2,2,2,1,2,1"),
            ("emre", "phq9", -14, "1,1,2,2,1,1,2,1,0"),
            ("emre", "gad7", -14, "1,1,2,1,1,1,1"),
            ("zehra", "gad7", -35, "3,2,2,2,2,2,2"),
            ("zehra", "gad7", -7, "1,1,2,1,1,1,1"),
            ("kerem", "phq9", -21, "1,1,1,1,1,1,1,1,0"),
            ("kerem", "gad7", -21, "2,2,2,1,1,1,2"),
            ("nazli", "phq9", -28, "2,3,2,2,2,2,2,2,1"),
            ("nazli", "phq9", -7, "2,3,2,3,2,2,2,2,1"),
            ("selin", "phq9", -20, "1,1,1,0,2,1,0,0,0"),
        ];
        // Each scale result stores its answers as one comma-separated string, with the
        // psychologist as expert and author at 11:45. Only the "nazli" key gets a different expert
        // comment.
        foreach (var (kv, olcek, gun, cevap) in olcekler)
        {
            Kaydet(st.app, "olcek_uygulama", new Kayit
            {
                ["danisan_id"] = st.ClientIds[kv], ["uzman_id"] = pUzman, ["yazar_id"] = pKullanici,
                ["olcek_kodu"] = olcek, ["tarih"] = Zaman(gun, "11:45"), ["dolduran"] = "uzman_ekran",
                ["cevaplar"] = cevap, ["uzman_yorumu"] = kv.Equals("nazli") ? "9. madde işaretli; güvenlik planı yapıldı, psikiyatri yönlendirmesi önerildi." : "Seans içinde birlikte değerlendirildi.",
            });
        }

        // Seans notlarına erişim kayıtları
        int kac = 0;
        // Takes the first six notes the psychologist wrote, by id, and records an access one hour
        // after each note's time. The first and fourth are "duzenleme" and the rest "okuma", and
        // the last address octet runs from 20 to 25.
        foreach (Kayit notu in st.app.Db.Satirlar("SELECT `id`, `danisan_id`, `tarih` FROM `seans_notu` WHERE `yazar_id` = ? ORDER BY `id` LIMIT 6", [pKullanici]))
        {
            Kaydet(st.app, "not_erisim", new Kayit
            {
                ["zaman"] = ClinicHelpers.Zaman((Cevir.Tarih(notu["tarih"]) ?? Saat.Simdi).AddHours(1)),
                ["kullanici_id"] = pKullanici, ["varlik"] = "seans_notu", ["kayit_id"] = notu.Id,
                ["danisan_id"] = notu.Tam("danisan_id"),
                ["islem"] = kac % 3 != 0 ? "okuma" : "duzenleme",
                ["ip"] = "192.168.1." + (20 + kac).ToString(Inv),
            });
            // kac is raised only after each save, so it sets both the access type and the address
            // suffix for the next row.
            kac++;
        }
    }
}
