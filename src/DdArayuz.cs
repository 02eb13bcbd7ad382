/*
 * Builds the app-specific WPF sections for client records. These are the summary cards for the
 * specialist and client home pages, a measurement evaluation, a card for a record's encrypted
 * section, a scale-result detail and three dashboard panels. Every method reads through the shared
 * Uygulama instance: permission checks via app.Kimlik.Izin, counts and sums, and raw SQL through
 * app.Db. It composes the results from the Ui helpers. Buttons and table rows route through Gezgin
 * to open records or pages. OlcekDetay reuses SifreliKart for the expert comment. SifreliKart and
 * PanoKilitsiz also write to the database or call helpers before rendering, so displaying them is
 * not read-only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;

namespace DanisanDefteri
{
    /// <summary>Danışan Defteri'nin kendine özgü ekran parçaları: onam kartları, özet,
    /// şifreli içerik, ölçek sonucu ve panolar. Platformun yapı taşları
    /// (<see cref="CY.Arayuz.Ui"/>, <see cref="CY.Arayuz.Gezgin"/>, paylaşılan
    /// <see cref="CY.Arayuz.KayitIslemleri"/>) üzerine kurulur.</summary>
    public static class DdArayuz
    {
        /// <summary>
        /// Counts are formatted with the invariant culture, so the text does not depend on the
        /// thread's current culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static string S(long x) => x.ToString(Inv);

        // ------------------------------------------------------------------
        // İşlemler
        // ------------------------------------------------------------------

        /// <summary>Kısayol: <see cref="CY.Arayuz.KayitIslemleri.Dene"/>.</summary>
        public static bool Dene(Uygulama app, Action islem) => KayitIslemleri.Dene(app, islem);

        // ------------------------------------------------------------------
        // Özet kartları
        // ------------------------------------------------------------------

        /// <summary>Uzman ana sayfasının özet kartları: sorumlu danışan, bu ayki seans,
        /// bu ayki ücret (yalnız tahsilat yetkisi varsa) ve e-SMM bekleyen sayısı.</summary>
        public static System.Windows.UIElement UzmanOzeti(Kayit k, Uygulama app)
        {
            // The month start is used two ways: the session filter compares it as a date-time
            // string with " 00:00:00" appended, while the fee filter uses the bare date.
            var ay = Tr.AyBasi();
            var ogeler = new List<System.Windows.UIElement>
            {
                Istatistik("Sorumlu olduğu aktif danışan", S(app.Say("danisan",
                    new Kosul { ["sorumlu_uzman_id"] = k.Id, ["durum"] = "aktif" })), "kullanicilar", "mavi"),
                Istatistik("Bu ay yapılan seans", S(app.Say("randevu",
                    new Kosul { ["uzman_id"] = k.Id, ["durum"] = "geldi", ["baslangic >="] = ay + " 00:00:00" })),
                    "takvim", "mor"),
            };
            // Without read permission on tahsilat, the grid holds only the first two cards.
            if (app.Kimlik.Izin("tahsilat", "oku"))
            {
                ogeler.Add(Istatistik("Bu ay brüt ücret", Tr.ParaBicim(app.Topla("tahsilat", "brut_ucret",
                    new Kosul { ["uzman_id"] = k.Id, ["tarih >="] = ay, ["iade_mi"] = 0 })), "para", "yesil"));
                ogeler.Add(Istatistik("e-SMM kesilecek", S(app.Say("tahsilat",
                    new Kosul { ["uzman_id"] = k.Id, ["makbuz_durumu"] = "kesilecek" })), "fis", "kirmizi"));
            }
            return Bolum("Özet", Izgara(ogeler, 2, 10));
        }

        /// <summary>Danışan ana sayfasındaki dosya özeti: kalan seans, bakiye, son
        /// ölçüm, eksik onamlar, risk bayrağı ve randevu/onam/diyet/ölçek kısayolları.</summary>
        public static System.Windows.UIElement DanisanDetay(Kayit k, Uygulama app)
        {
            var id = k.Id;
            var ogeler = new List<System.Windows.UIElement>();
            // The age may be null, for example with no birth date; that shows a dash and the blue
            // colour. Under 18 the card turns orange and adds the guardian-consent note.
            var yas = ClinicHelpers.Yas(k["dogum_tarihi"]);
            ogeler.Add(Istatistik("Yaş", yas?.ToString(Inv) ?? "—", "kullanici",
                yas.HasValue && yas.Value < 18 ? "turuncu" : "mavi",
                yas.HasValue && yas.Value < 18 ? "Veli onamı gerekli" : null));
            if (app.Kimlik.Izin("paket_satis", "oku"))
                ogeler.Add(Istatistik("Paket kalan seans", S(ClinicHelpers.DanisanKalanSeans(app, id)), "takvim", "mor"));
            if (app.Kimlik.Izin("tahsilat", "oku"))
            {
                // Amounts within ±0.009 count as zero, so sub-cent remainders read as a closed
                // account. For example, 25 gives red "Danışan borçlu", -10 gives green "Danışanın
                // alacağı var", and 0.005 gives green "Hesap kapalı".
                var bakiye = ClinicHelpers.DanisanBakiye(app, id);
                ogeler.Add(Istatistik("Bakiye", Tr.ParaBicim(bakiye),
                    "cuzdan", bakiye > 0.009m ? "kirmizi" : "yesil",
                    bakiye > 0.009m ? "Danışan borçlu" : (bakiye < -0.009m ? "Danışanın alacağı var" : "Hesap kapalı")));
            }
            if (ClinicHelpers.Klinik(app))
            {
                // The latest measurement is ordered by date, with id breaking ties between rows on
                // the same date. The query yields null when the client has no measurements, which
                // the card shows as a dash.
                var olcum = app.Db.Satir("SELECT `kilo_kg`, `bki`, `tarih` FROM `olcum` WHERE `danisan_id` = ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1", id);
                ogeler.Add(Istatistik("Son ölçüm", olcum != null ? Tr.SayiBicim(olcum.Ondalik("kilo_kg"), 1) + " kg" : "—", "olcu", "turkuaz",
                    olcum != null ? "BKİ " + Tr.SayiBicim(olcum.Ondalik("bki"), 1) + " · " + Tr.TarihBicim(olcum["tarih"]) : null));
            }

            var dosya = Dikey(10, Izgara(ogeler, 2, 10));
            // Each missing item has a Tur and a Durum; those with Durum "eski" are listed with an
            // "(eski sürüm)" suffix.
            var eksik = ClinicHelpers.EksikOnamlar(app, k);
            if (eksik.Count > 0)
            {
                var adlar = eksik.Select(e => ClinicHelpers.OnamTurleri[e.Tur] + (e.Durum == "eski" ? " (eski sürüm)" : string.Empty));
                dosya.Children.Add(Uyari("Eksik / yenilenmesi gereken onamlar: " + string.Join(", ", adlar) + ".", "uyari"));
            }
            // The risk warning appears only in clinical mode and only when DanisanRisk returns
            // exactly 1.
            if (ClinicHelpers.Klinik(app) && ClinicHelpers.DanisanRisk(app, id) == 1)
            {
                dosya.Children.Add(Uyari("Risk bayrağı: son ölçek uygulamasında risk maddesi işaretlenmiş ya da anamnezde yüksek risk kaydı var. Görüşmede güvenlik planını gözden geçirin.", "hata"));
            }

            var dugmeler = new WrapPanel();
            // The local helper gives every shortcut button the same right and bottom spacing and
            // adds it to the wrap panel.
            void Dugme(Button b) { b.Margin = new System.Windows.Thickness(0, 0, 8, 8); dugmeler.Children.Add(b); }
            if (app.Kimlik.Izin("randevu", "yaz"))
            {
                // The responsible specialist is read once, here, and captured so the new
                // appointment form opens with both client and specialist filled in. The
                // announcement is made only when YeniKayit returns a non-null result.
                var sorumlu = k["sorumlu_uzman_id"];
                Dugme(Buton("Randevu ver", sinif: "ikincil", simge: "takvim", basinca: () =>
                {
                    if (Gezgin.YeniKayit("randevu", new { danisan_id = id, uzman_id = sorumlu }) != null)
                        KayitIslemleri.Duyur("randevu");
                }));
            }
            // After a consent record is saved, the announcement names the client record with its
            // id rather than the consent type.
            if (app.Kimlik.Izin("onam_kaydi", "yaz"))
                Dugme(Buton("Onam kaydet", sinif: "ikincil", simge: "kalkan",
                    basinca: () => { if (Gezgin.YeniKayit("onam_kaydi", new { danisan_id = id }) != null) KayitIslemleri.Duyur("danisan", id); }));
            if (ClinicHelpers.Klinik(app))
            {
                // The multi-valued service-area field decides which shortcuts appear; a client
                // with both areas gets both buttons.
                var alanlar = ClinicHelpers.Coklu(k["hizmet_alani"]);
                if (alanlar.Contains("diyet"))
                    Dugme(Buton("Diyet hazırla", sinif: "ikincil", simge: "yemek",
                        basinca: () => Gezgin.Sayfa("diyet-hazirla", new { danisan = id })));
                if (alanlar.Contains("psikoloji"))
                    Dugme(Buton("Ölçek uygula", sinif: "ikincil", simge: "liste",
                        basinca: () => Gezgin.Sayfa("olcek-uygula", new { danisan = id })));
            }
            // The button row is added only if at least one permission or service area produced a
            // button.
            if (dugmeler.Children.Count > 0) dosya.Children.Add(dugmeler);
            return Bolum("Dosya özeti", dosya);
        }

        // ------------------------------------------------------------------
        // Ölçüm / şifreli içerik / ölçek detayı
        // ------------------------------------------------------------------

        /// <summary>Ölçüm detayı: ideal kilo aralığı, oranlar (renk eşiğiyle) ve kilo seyri.</summary>
        public static System.Windows.UIElement OlcumDetay(Kayit o, Uygulama app)
        {
            // When the client is not found or cinsiyet is anything other than "erkek", the female
            // threshold is used below.
            var erkek = app.Bul("danisan", o.Tam("danisan_id"))?.Metin("cinsiyet") == "erkek";
            var ogeler = new List<(string, object)>();
            if (!Cevir.Bos(o["boy_cm"]))
            {
                // Height squared in metres multiplied by the BMI bounds gives the weight range.
                // For example, 170 cm gives 2.89 m², so 18.5·2.89 ≈ 53.5 and 24.9·2.89 ≈ 72.0 kg.
                var m2 = Math.Pow(Cevir.Double(o["boy_cm"]) / 100, 2);
                ogeler.Add(("İdeal kilo aralığı (BKİ 18,5–24,9)",
                    Tr.SayiBicim(Cevir.DoubleOndalik(18.5 * m2), 1) + " – " + Tr.SayiBicim(Cevir.DoubleOndalik(24.9 * m2), 1) + " kg"));
            }
            if (!Cevir.Bos(o["bel_kalca_orani"]))
            {
                // The waist-to-hip threshold is 0.90 for men and 0.85 otherwise, compared
                // strictly. A ratio of 0.88 is "Normal" for a man and "Riskli" for a woman, while
                // exactly 0.85 is still "Normal".
                decimal esik = erkek ? 0.90m : 0.85m;
                var v = o.Ondalik("bel_kalca_orani");
                ogeler.Add(("Bel / kalça oranı", Yatay(6,
                    Yazi(Tr.SayiBicim(v, 2), false, 13, false, false),
                    v > esik ? Rozet("Riskli (> " + Tr.SayiBicim(esik, 2) + ")", "kirmizi") : Rozet("Normal", "yesil"))));
            }
            if (!Cevir.Bos(o["bel_boy_orani"]))
            {
                // The waist-to-height ratio is risky only above 0.5; exactly 0.50 counts as
                // normal.
                var v = o.Ondalik("bel_boy_orani");
                ogeler.Add(("Bel / boy oranı", Yatay(6,
                    Yazi(Tr.SayiBicim(v, 2), false, 13, false, false),
                    v > 0.5m ? Rozet("Riskli (> 0,50)", "kirmizi") : Rozet("Normal", "yesil"))));
            }
            // These rows appear whenever the column holds a value, including zero; only null and
            // DBNull are skipped.
            if (o["onceki_fark_kg"] != null && o["onceki_fark_kg"] is not DBNull)
                ogeler.Add(("Önceki ölçüme göre", ClinicHelpers.Isaretli(o.Ondalik("onceki_fark_kg")) + " kg"));
            if (o["toplam_degisim_kg"] != null && o["toplam_degisim_kg"] is not DBNull)
                ogeler.Add(("İlk ölçüme göre", ClinicHelpers.Isaretli(o.Ondalik("toplam_degisim_kg")) + " kg"));

            // The series covers all of the client's measurements that have a weight, oldest first,
            // and includes the one being shown.
            var seri = app.Db.Satirlar("SELECT `tarih`, `kilo_kg` FROM `olcum` WHERE `danisan_id` = ? AND `kilo_kg` IS NOT NULL ORDER BY `tarih` ASC, `id` ASC", o.Tam("danisan_id"))
                .Select(r => (etiket: Tr.TarihBicim(r["tarih"]), deger: Cevir.Double(r["kilo_kg"]))).ToList();

            var yigin = Dikey(10);
            if (ogeler.Count > 0) yigin.Children.Add(TanimListesi(ogeler.ToArray()));
            // A trend needs at least two points. Only the last 12 are drawn, so with 20
            // measurements the first 8 are skipped.
            if (seri.Count > 1)
            {
                yigin.Children.Add(UstBaslik("Kilo seyri (kg)"));
                yigin.Children.Add(CubukGrafik(seri.Skip(Math.Max(0, seri.Count - 12)), "sayi", 150));
            }
            // Returns null when there is nothing to evaluate, so callers must handle a missing
            // section.
            return yigin.Children.Count > 0 ? Bolum("Değerlendirme", yigin) : null;
        }

        /// <summary>Bir kaydın şifreli bölümünü yazara açar ve kartını üretir. Şifreli
        /// içerik yoksa null döner; okuyan kaydı oluşturan değilse yalnızca içeriği
        /// gizleyen bir bilgi kartı döner.</summary>
        public static System.Windows.UIElement SifreliKart(Uygulama app, string v, Kayit k, string baslik)
        {
            // Appended notes count only for session notes; any other record kind with an empty
            // sifreli field yields null.
            var dolu = !Cevir.Bos(k["sifreli"]);
            var ekler = v == "seans_notu" && !Cevir.Bos(k["sifreli_ekler"]);
            if (!dolu && !ekler) return null;

            // Non-authors get only a badge and a notice naming the author. Nothing is decrypted or
            // logged, and the view counter is not touched.
            if (!ClinicHelpers.YazarMi(app, k))
            {
                var kapali = Dikey(8,
                    Rozet("Şifreli", "mor"),
                    Uyari($"Bu bölüm şifreli saklanır ve yalnızca kaydı oluşturan uzman ({app.KullaniciAdi(k.Tam("yazar_id"))}) tarafından okunabilir. Yönetici dahil diğer kullanıcılar yalnızca kaydın varlığını ve tarihini görür.", "bilgi"));
                return Bolum(baslik, kapali);
            }

            // The content is decrypted first, then the read is logged through ErisimYaz. For
            // session notes, the view counter is then raised by one on every render, starting from
            // 0 when it was null.
            var acik = ClinicHelpers.SifreliAc(app, k);
            ClinicHelpers.ErisimYaz(app, v, k.Id, k.Tam("danisan_id"), "okuma");
            if (v == "seans_notu")
                app.Db.Sorgu("UPDATE `seans_notu` SET `goruntuleme_sayisi` = COALESCE(`goruntuleme_sayisi`, 0) + 1 WHERE `id` = ?", k.Id);

            // Sifreli[v] pairs a stored field key with a display label. Only fields that are
            // present and non-empty after decryption are kept, and each is shown under its label.
            var alanOgeleri = ClinicHelpers.Sifreli[v].Where(x => acik.TryGetValue(x.Item1, out var d) && !Cevir.Bos(d))
                .Select(x => ((string, object))(x.Item2, acik[x.Item1])).ToArray();
            // Session notes show one of three states in this order: locked, past the 72-hour
            // window, or editable. Other record kinds always show "Şifre çözüldü".
            System.Windows.UIElement durum = v == "seans_notu"
                ? k.Bool("kilitli") ? Rozet("Kilitli · yalnızca ek eklenebilir", "mor")
                  : ClinicHelpers.NotSuresiDoldu(k) ? Rozet("72 saat doldu · kilitlenecek", "turuncu")
                  : Rozet("Düzenlenebilir", "yesil")
                : Rozet("Şifre çözüldü", "mor");

            var icerik = Dikey(10, durum, alanOgeleri.Length == 0
                ? Yazi("İçerik boş.", true, 13, false)
                : (System.Windows.UIElement)TanimListesi(alanOgeleri.Select(c => new KeyValuePair<string, object>(c.Item1, c.Item2)), 1));

            // Tarih damgalı ek notlar; kilitli notlarda da görünür.
            if (v == "seans_notu")
            {
                // Appended notes are decrypted separately from the main content, and trailing
                // newlines are trimmed so the text block ends cleanly.
                var eklenmis = ClinicHelpers.Coz(app, k["sifreli_ekler"]);
                if (!string.IsNullOrEmpty(eklenmis))
                {
                    icerik.Children.Add(UstBaslik("Tarih damgalı ek notlar"));
                    icerik.Children.Add(Yazi(eklenmis.TrimEnd('\n'), false, 13, false, true));
                }
            }
            return Bolum(baslik, icerik);
        }

        /// <summary>Ölçek uygulamasının detayı: madde cevapları (risk maddesi kırmızı
        /// vurgulu), risk uyarısı, puan seyri ve uzman yorumu.</summary>
        public static System.Windows.UIElement OlcekDetay(Kayit k, Uygulama app)
        {
            // An unknown scale code produces no section at all (null).
            if (!ClinicHelpers.Olcekler.TryGetValue(k.Metin("olcek_kodu"), out var olcek)) return null;
            var cevaplar = ClinicHelpers.CevaplariCoz(k["cevaplar"]);
            var madde = new List<object[]>();
            for (var i = 0; i < olcek.Maddeler.Length; i++)
            {
                // When fewer answers are stored than the scale has items, the remaining items show
                // a dash.
                var c = i < cevaplar.Count ? cevaplar[i] : null;
                // Only the item whose 1-based number equals RiskMadde can be flagged, and only
                // when its answer is not below RiskEsik. For example, with RiskMadde 9 and
                // RiskEsik 1, an answer of 2 on item 9 is highlighted and 0 is not.
                var risk = olcek.RiskMadde == i + 1 && c != null && !(Cevir.Tam(c) < olcek.RiskEsik);
                object cevapGoster;
                if (c == null)
                {
                    cevapGoster = "—";
                }
                else
                {
                    var puan = (int)Cevir.Tam(c);
                    // The label is the text of the option with a matching score, falling back to
                    // the raw stored answer, followed by the score in parentheses.
                    var etiket = (olcek.Secenekler.Where(s => s.Puan == puan).Select(s => s.Metin).FirstOrDefault() ?? c)
                        + " (" + puan.ToString(Inv) + ")";
                    cevapGoster = risk
                        ? Yatay(6, Yazi(etiket, false, 13, false), Rozet("Risk maddesi", "kirmizi"))
                        : (object)etiket;
                }
                madde.Add(new object[] { (i + 1).ToString(Inv), Yazi(olcek.Maddeler[i], false, 13, false), cevapGoster });
            }

            var yigin = Dikey(10);
            // The banner depends on the stored risk_uyarisi flag, not on the per-item highlighting
            // computed above.
            if (k.Bool("risk_uyarisi"))
                yigin.Children.Add(Uyari("Risk maddesi işaretlendi. Danışanla güvenlik değerlendirmesi yapın; acil durumda 112 Acil Çağrı yönlendirmesi yapılmalıdır.", "hata"));
            yigin.Children.Add(Tablo(new TabloSutunu[]
            {
                new TabloSutunu("#", false, "Auto", 0, false),
                new TabloSutunu("Madde", false, "2*", 0, true),
                new TabloSutunu("Cevap", false, "*", 0, true),
            }, madde));

            // Aynı ölçeğin bu danışandaki önceki puanları.
            var eski = app.Db.Satirlar("SELECT `tarih`, `toplam_puan` FROM `olcek_uygulama` WHERE `danisan_id` = ? AND `olcek_kodu` = ? ORDER BY `tarih` ASC",
                k.Tam("danisan_id"), k.Metin("olcek_kodu"))
                .Select(r => (etiket: Tr.TarihBicim(r["tarih"]), deger: Cevir.Double(r["toplam_puan"]))).ToList();
            if (eski.Count > 1)
            {
                yigin.Children.Add(UstBaslik("Puan seyri"));
                yigin.Children.Add(CubukGrafik(eski, "sayi", 140));
            }

            var icerik = Dikey(16, Bolum(olcek.Ad, yigin));
            // The expert comment is this record's encrypted section; SifreliKart returns null when
            // there is none, and then nothing is added.
            var yorum = SifreliKart(app, "olcek_uygulama", k, "Uzman yorumu");
            if (yorum != null) icerik.Children.Add(yorum);
            return icerik;
        }

        // ------------------------------------------------------------------
        // Panolar
        // ------------------------------------------------------------------

        /// <summary>Pano: Bugünün randevuları — saat, danışan, uzman, yer, paket, durum;
        /// satıra tıklanınca randevu açılır, bağlantılı (online) randevular linki açar.</summary>
        public static System.Windows.UIElement PanoBugun(Uygulama app)
        {
            // Today's window runs from midnight today up to, but not including, midnight tomorrow.
            var kosul = new Kosul { ["baslangic >="] = Tr.Bugun() + " 00:00:00",
                ["baslangic <"] = Tr.TarihEkle(Tr.Bugun(), 1, "day") + " 00:00:00" };
            // Users with the uzman role see only their own appointments; other roles see
            // everyone's.
            if (app.Kimlik.Rol == "uzman") kosul["uzman_id"] = ClinicHelpers.UzmanId(app, null);
            // At most 12 appointments are listed, earliest first.
            var randevular = app.Listele("randevu", kosul, "baslangic ASC", 12);
            var satirlar = new List<object[]>();
            foreach (var r in randevular)
            {
                var paket = string.Empty;
                // The package column shows remaining over total sessions, for example "3 / 10". It
                // stays empty when the appointment has no package or the package record is not
                // found; each row with a package costs one extra lookup.
                if (!Cevir.Bos(r["paket_satis_id"]))
                {
                    var ps = app.Bul("paket_satis", r.Tam("paket_satis_id"));
                    paket = ps != null ? S(ps.Tam("kalan_seans")) + " / " + S(ps.Tam("seans_sayisi")) : string.Empty;
                }
                object yer;
                // An online appointment with a link becomes clickable; without a link it shows
                // plain "Online". Other appointments show the room's display name or "Ofis".
                if (r.Metin("yer") == "online")
                {
                    var link = r.Metin("gorusme_linki");
                    yer = string.IsNullOrEmpty(link)
                        ? "Online"
                        : (object)Baglanti("Online · bağlantı", () => Ileti.Baglanti(link));
                }
                else
                {
                    var odaAdi = app.Goster("randevu", "oda", r["oda"]);
                    yer = !string.IsNullOrEmpty(odaAdi) ? odaAdi : "Ofis";
                }

                // The time column shows HH:mm and is null when the start value cannot be read as a
                // date.
                satirlar.Add(new object[] { Cevir.Tarih(r["baslangic"])?.ToString("HH:mm", Inv),
                    app.GorunumAdi("danisan", r.Tam("danisan_id")), app.GorunumAdi("uzman", r.Tam("uzman_id")),
                    yer, paket, SecimRozeti(app, "randevu", "durum", r["durum"]) });
            }
            var takvimBtn = Buton("Takvim masası", sinif: "hayalet", simge: "takvim",
                basinca: () => Gezgin.Sayfa("takvim-masasi"));
            // With no rows, the calendar button moves into the empty-state message; otherwise it
            // sits left-aligned below the table.
            if (satirlar.Count == 0) return Bos("Bugün randevu yok.", "takvim", takvimBtn);
            takvimBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            takvimBtn.Margin = new System.Windows.Thickness(12, 0, 12, 10);
            // Row index i maps directly to randevular[i], which holds because exactly one row is
            // added per appointment in the same order.
            return Dikey(10, Tablo(new TabloSutunu[] { new TabloSutunu("Saat", false, "Auto", 0, false), "Danışan", "Uzman",
                    "Yer", new TabloSutunu("Paket", false, "Auto", 0, false), new TabloSutunu("Durum", false, "Auto", 0, false) }, satirlar,
                onAcilis: i => Gezgin.Ac("randevu", randevular[i].Id)), takvimBtn);
        }

        /// <summary>Pano: Son 30 günde risk uyarısı tetikleyen ölçek uygulamaları; satıra
        /// tıklanınca ölçek uygulaması açılır.</summary>
        public static System.Windows.UIElement PanoRisk(Uygulama app)
        {
            // Rows are filtered by the risk flag and the last 30 days, and the engine's access
            // condition for this record type is added to the filter.
            var kosul = new Kosul { ["risk_uyarisi"] = 1, ["tarih >="] = Tr.TarihEkle(Tr.Bugun(), -30, "day") }
                + app.Motor.ErisimKosulu("olcek_uygulama");
            // The eight newest applications are shown; both the date link and a row click open the
            // record.
            var liste = app.Listele("olcek_uygulama", kosul, "tarih DESC", 8);
            if (liste.Count == 0) return Bos("Son 30 günde risk uyarılı ölçek yok.", "kalkan");
            var satirlar = liste.Select(r => new object[]
            {
                Baglanti(Tr.TarihBicim(r["tarih"]), () => Gezgin.Ac("olcek_uygulama", r.Id)),
                app.GorunumAdi("danisan", r.Tam("danisan_id")),
                (ClinicHelpers.Olcekler.TryGetValue(r.Metin("olcek_kodu"), out var o) ? o.Ad : r.Metin("olcek_kodu")),
                r.Metin("toplam_puan") + " · " + r.Metin("siddet_duzeyi"),
            }).ToList();
            var uyari = Uyari("Risk maddesi işaretlenen uygulamalar (son 30 gün). Danışanla güvenlik planını gözden geçirin.", "hata");
            uyari.Margin = new System.Windows.Thickness(12, 0, 12, 0);
            return Dikey(10, uyari, Tablo(new TabloSutunu[] { new TabloSutunu("Tarih", false, "Auto", 0, false), "Danışan", "Ölçek",
                    new TabloSutunu("Puan", false, "Auto", 0, false) }, satirlar,
                onAcilis: i => Gezgin.Ac("olcek_uygulama", liste[i].Id)));
        }

        /// <summary>Pano: 48 saati geçmiş ama henüz kilitlenmemiş kendi notlarım ve
        /// kilitlenmelerine kalan süre; satır tıklanınca not açılır.</summary>
        public static System.Windows.UIElement PanoKilitsiz(Uygulama app)
        {
            // NotlariKilitle runs before the query, so the list is read only after that step.
            ClinicHelpers.NotlariKilitle(app);
            var kullanici = ClinicHelpers.KullaniciId(app);
            // The list holds the current user's unlocked notes dated more than 48 hours ago,
            // oldest first, at most eight.
            var liste = app.Listele("seans_notu",
                new Kosul { ["kilitli"] = 0, ["yazar_id"] = kullanici, ["tarih <"] = ClinicHelpers.Zaman(Saat.Simdi.AddHours(-48)) },
                "tarih ASC", 8);
            if (liste.Count == 0) return Bos("48 saati geçmiş kilitlenmemiş notunuz yok.", "kilit");
            var satirlar = liste.Select(n =>
            {
                // A note date that cannot be read falls back to now, so its badge shows 72 hours.
                var tarih = Cevir.Tarih(n["tarih"]) ?? Saat.Simdi;
                // Remaining time is the note date plus 72 hours minus now, rounded down and never
                // below zero. A note 50.5 hours old shows 21; one older than 72 hours shows 0.
                var saat = Math.Max(0, (int)Math.Floor((tarih.AddHours(72) - Saat.Simdi).TotalHours));
                return new object[]
                {
                    Baglanti(n.Metin("no"), () => Gezgin.Ac("seans_notu", n.Id)),
                    app.GorunumAdi("danisan", n.Tam("danisan_id")),
                    Tr.TarihSaatBicim(n["tarih"]),
                    Rozet(saat.ToString(Inv) + " saat sonra kilitlenir", "turuncu"),
                };
            }).ToList();
            // Row index i maps to liste[i], since exactly one row is built per note in list order.
            return Tablo(new TabloSutunu[] { new TabloSutunu("Not", false, "Auto", 0, false), "Danışan",
                    new TabloSutunu("Seans", false, "Auto", 0, false), new TabloSutunu("Kilit", false, "Auto", 0, false) }, satirlar,
                onAcilis: i => Gezgin.Ac("seans_notu", liste[i].Id));
        }
    }
}
