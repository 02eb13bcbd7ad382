/*
 * Builds the desk calendar for one day from the page parameters (tarih, v with id, sekme, uzman)
 * and loads that day's appointments. It then renders one of two tabs: status counters with one
 * column of appointment cards per specialist, or a reminder table. Every control that changes the
 * view writes new parameters and calls b.Yenile, so the page is redrawn by running Ciz again
 * rather than by changing controls in place. Status buttons go through DurumDegistir, which saves
 * the status, reports any accrued fee and remaining package sessions, announces the change and
 * refreshes. The reminder tab builds a prefilled message for each planned or confirmed
 * appointment, opens it as a wa.me link, and can store hatirlatma_zamani to mark it as sent.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;

namespace DanisanDefteri;

/// <summary>
/// Ofis masa takvimi: Günlük takvim ve Yarının hatırlatmaları iki alt
/// sekme; uzman sütunları, randevu durumları, geldi/gelmedi/iptal düğmeleri.
/// WhatsApp hatırlatması hazır metinle bağlantı olarak açılır; uygulama
/// içinden gönderim yok.
/// </summary>
public static class TakvimMasasiSayfasi
{
    /// <summary>
    /// Every date format, date parse and number-to-text call on this page uses this culture, so
    /// "yyyy-MM-dd" keys and counters read the same in any user locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The selected day is the parsed tarih parameter, or today when parsing yields null. It
        // must be a "yyyy-MM-dd" string, because the date picker and the Göster button read it
        // back with ParseExact in that format.
        var tarih = Alan.TarihCoz(ClinicHelpers.Metin(b.Al("tarih"))) ?? Tr.Bugun();
        // When the page is opened for one appointment (v=randevu and an id that resolves), the day
        // switches to that appointment's start day and overrides any tarih parameter.
        if (ClinicHelpers.Metin(b.Al("v")) == "randevu" && b.Id is { } id && app.Bul("randevu", id) is { } gonderilen)
        {
            tarih = ClinicHelpers.Gun(gonderilen.Metin("baslangic"));
        }
        // Any sekme value other than "hatirlatma", including an empty one, falls back to the daily
        // tab.
        var sekme = ClinicHelpers.Metin(b.Al("sekme")) == "hatirlatma" ? "hatirlatma" : "gun";
        var uzmanParam = ClinicHelpers.Metin(b.Al("uzman"));
        // A uid of 0 means all specialists. "hepsi", an empty value or a non-numeric value gives
        // 0, and "12" gives 12.
        var uid = uzmanParam == "hepsi" || !Cevir.SayisalMi(uzmanParam) ? 0L : Cevir.Tam(uzmanParam);
        // A user in the uzman role defaults to their own column only when the parameter is
        // missing. An explicit "hepsi" still shows everyone.
        if (uzmanParam.Length == 0 && app.Kimlik.Rol == "uzman")
        {
            uid = ClinicHelpers.UzmanId(app);
        }

        // This flag controls every editing button on the page. DurumDegistir checks the permission
        // again on its own.
        var yazabilir = app.Kimlik.Izin("randevu", "yaz");
        // Only active specialists are loaded, sorted by name and keyed by Id. ToDictionary throws
        // if two records share an Id.
        var uzmanlar = app.Listele("uzman", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC")
            .ToDictionary(u => u.Id);
        // The previous-day, today, next-day and tab buttons reuse this value, which is the filter
        // the page was loaded with, not an unapplied choice in the combo box.
        var secili = uid != 0 ? uid.ToString(Inv) : "hepsi";

        // ---- Filtre çubuğu: Gün + Uzman + Göster + gün gezinti + Bugün ----
        var gunGirdi = Ui.Tarih(null, DateTime.ParseExact(tarih, "yyyy-MM-dd", Inv));
        gunGirdi.Width = 150;
        // The first option, "hepsi", turns back into uid 0 on reload.
        var secenekler = new List<SecimOgesi> { new("hepsi", "Tüm uzmanlar") };
        secenekler.AddRange(uzmanlar.Values.Select(u => new SecimOgesi(u.Id.ToString(Inv), ClinicHelpers.UzmanAdi(u))));
        var uzmanSecim = Ui.Secim(null, secenekler, secili);
        uzmanSecim.Width = 240;
        // Navigate clears every parameter before setting three. This drops v and id, so the jump
        // to an appointment's day no longer applies after the first navigation.
        void Navigate(string yeniTarih, string uzman, string yeniSekme)
        {
            b.Parametreler.Clear();
            b.Parametreler["tarih"] = yeniTarih;
            b.Parametreler["uzman"] = uzman;
            b.Parametreler["sekme"] = yeniSekme;
            b.Yenile();
        }

        var filtre = new WrapPanel();
        var gunEtiket = Ui.Yazi("Gün", false, boyut: 13, kalin: true);
        gunEtiket.VerticalAlignment = VerticalAlignment.Center;
        // Göster reads the picker and the combo box, falling back to the loaded day and "hepsi"
        // when they are empty. The step buttons move the loaded day by -1 or +1.
        foreach (UIElement oge in new UIElement[]
        {
            gunEtiket,
            gunGirdi,
            uzmanSecim,
            Ui.Buton("Göster", "ikincil", "ara", () =>
                Navigate((gunGirdi.Deger ?? DateTime.ParseExact(tarih, "yyyy-MM-dd", Inv)).ToString("yyyy-MM-dd", Inv),
                    uzmanSecim.SeciliDeger ?? "hepsi", sekme)),
            Ui.Buton("‹ Önceki gün", "hayalet", basinca: () => Navigate(Tr.TarihEkle(tarih, -1), secili, sekme)),
            Ui.Buton("Bugün", "hayalet", basinca: () => Navigate(Tr.Bugun(), secili, sekme)),
            Ui.Buton("Sonraki gün ›", "hayalet", basinca: () => Navigate(Tr.TarihEkle(tarih, 1), secili, sekme)),
        })
        {
            // The right margin spaces the filter controls. An element that is not a
            // FrameworkElement is added with no margin.
            if (oge is FrameworkElement kenar)
            {
                kenar.Margin = new Thickness(0, 4, 10, 4);
            }
            filtre.Children.Add(oge);
        }

        // Moving from the daily tab to the reminder tab always jumps to tomorrow (today + 1),
        // whatever day was being viewed. Clicking it again while already on that tab keeps the
        // date, and going back to the daily tab keeps the date too.
        var sekmeler = Ui.Segment(new (string, bool, Action)[]
        {
            ("Günlük takvim", sekme == "gun", () => Navigate(tarih, secili, "gun")),
            ("Yarının hatırlatmaları", sekme == "hatirlatma", () =>
                Navigate(sekme != "hatirlatma" ? Tr.TarihEkle(Tr.Bugun(), 1) : tarih, secili, "hatirlatma")),
        });
        sekmeler.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

        // The tab content is added below the filter card and tab strip, spaced 16 apart.
        var kok = Ui.Dikey(16, Ui.Kart(filtre), sekmeler);

        // The day is the half-open range from tarih at 00:00:00 up to, but not including, the next
        // day at 00:00:00, built as "yyyy-MM-dd HH:mm:ss" strings. An appointment starting exactly
        // at the next midnight belongs to the next day.
        var kosul = new Kosul { ["baslangic >="] = tarih + " 00:00:00", ["baslangic <"] = Tr.TarihEkle(tarih, 1) + " 00:00:00" };
        if (uid != 0)
        {
            kosul["uzman_id"] = uid;
        }

        // Sorting by start time puts each column and each reminder-table row in time order.
        var randevular = app.Listele("randevu", kosul, "baslangic ASC");

        // ============ Sekme: Yarının hatırlatmaları (tam tablo) ============
        if (sekme == "hatirlatma")
        {
            kok.Children.Add(Ui.Uyari(
                "Randevu hatırlatması işlem mesajıdır, ticari ileti onayı gerektirmez. WhatsApp bağlantısı hazır metinle açılır; mesaj sizin hesabınızdan gönderilir (API kullanılmaz). 18 yaş altı danışanlarda veli telefonu kullanılır."));
            // The reminder tab returns here, so it builds no counters and no columns.
            kok.Children.Add(Ui.Kart(HatirlatmaTablosu(app, b, randevular, uzmanlar, tarih, yazabilir),
                Tr.TarihUzun(tarih) + " randevuları"));
            return new SayfaIcerigi(kok) { AltBaslik = "Yarının hatırlatmaları · " + Tr.TarihBicim(tarih) };
        }

        // ============ Sekme: Günlük takvim — uzman sütunları ============
        var toplam = 0;
        // toplam counts every status except iptal, so ertelendi and gec_iptal are included. The
        // other counters are subsets. For example, geldi, gelmedi, iptal and planlandi give toplam
        // 3, geldi 1, gelmedi 1 and beklenen 1, and an ertelendi appointment adds only to toplam.
        var geldi = 0;
        var gelmedi = 0;
        var beklenen = 0;
        // One column is created for each active specialist that matches the filter, so a
        // specialist with no appointments still shows an empty column.
        var sutunlar = new Dictionary<long, List<Kayit>>();
        foreach (var uId in uzmanlar.Keys)
        {
            if (uid == 0 || uId == uid)
            {
                sutunlar[uId] = new List<Kayit>();
            }
        }

        foreach (var r in randevular)
        {
            var uzmanId = r.Tam("uzman_id");
            // An appointment whose specialist is not in the active list gets a column added while
            // the loop runs. Its column comes after the seeded ones.
            if (!sutunlar.TryGetValue(uzmanId, out var satir))
            {
                sutunlar[uzmanId] = satir = new List<Kayit>();
            }

            satir.Add(r);
            var d = r.Metin("durum");
            if (d != "iptal")
            {
                toplam++;
            }

            if (d == "geldi")
            {
                geldi++;
            }
            else if (d is "gelmedi" or "gec_iptal")
            {
                gelmedi++;
            }
            else if (d is "planlandi" or "onaylandi")
            {
                beklenen++;
            }
        }

        kok.Children.Add(Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("Randevu", toplam.ToString(Inv), "takvim", "mavi", Tr.TarihUzun(tarih)),
            Ui.Istatistik("Geldi", geldi.ToString(Inv), "tik", "yesil"),
            Ui.Istatistik("Gelmedi / geç iptal", gelmedi.ToString(Inv), "uyari", "kirmizi"),
            Ui.Istatistik("İşaretlenecek", beklenen.ToString(Inv), "saat", "sari"),
        }));

        // The count is zero only when no active specialist matches and no appointment exists that
        // day. That also covers a filter on an inactive specialist who has no appointments.
        if (sutunlar.Count == 0)
        {
            kok.Children.Add(Ui.Kart(Ui.Bos("Aktif uzman yok. Önce Tanımlar › Uzmanlar ekranından uzman ekleyin.", "kullanici")));
        }
        else
        {
            var izgara = new Grid();
            var sira = 0;
            foreach (var (uId, liste) in sutunlar)
            {
                // Each column gets an equal star share of the width, with a 270 minimum. Many
                // columns overflow into the horizontal scroller.
                izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 270 });
                // An inactive specialist is looked up directly. The result can still be null, and
                // UzmanSutunu then uses a default label and colour.
                var u = uzmanlar.TryGetValue(uId, out var uu) ? uu : app.Bul("uzman", uId);
                var sutun = UzmanSutunu(app, b, u, uId, liste, tarih, yazabilir);
                // Only the first column has no left gap, so neighbouring columns end up 16 apart.
                sutun.Margin = new Thickness(sira == 0 ? 0 : 8, 0, 8, 0);
                Grid.SetColumn(sutun, sira++);
                izgara.Children.Add(sutun);
            }

            kok.Children.Add(Ui.YatayKaydirici(izgara));
        }

        // The late-cancel window comes from the sector setting and defaults to 24 hours. This text
        // only explains that rule; nothing on this page computes it.
        kok.Children.Add(Ui.Ipucu(
            "İptal ücretsiz iptal süresinden (" + Cevir.Tam(app.SektorAyar("iptal_suresi_saat", 24)).ToString(Inv) +
            " saat) sonra yapılırsa \"Geç iptal\" olur; geç iptal ve gelmemede hizmetteki ücret oranı tahakkuk eder " +
            "ve oran sıfırdan büyükse paketten bir seans düşülür. \"Geri al\" düşümü iade eder."));
        var icerik = new SayfaIcerigi(kok) { AltBaslik = Tr.TarihUzun(tarih) };
        if (yazabilir)
        {
            // A new appointment is preset to 09:00 on the shown day. The page refreshes only when
            // the editor returns a record.
            icerik.Aksiyonlar.Add(Ui.Buton("Yeni randevu", "ana", "ekle",
                () => { if (Gezgin.YeniKayit("randevu", new { baslangic = tarih + " 09:00:00" }) != null) { b.Yenile(); } }));
        }

        return icerik;
    }

    /// <summary>Düğmeyi 26 birim yükseklikte küçük bir düğmeye çevirir.</summary>
    private static Button Kucuk(Button d)
    {
        d.Padding = new Thickness(8, 2, 8, 2);
        d.MinHeight = 0;
        d.Height = 26;
        d.FontSize = 12;
        // The method returns the same button it was given, so a call can wrap a button inline. The
        // right and top margin space out small buttons inside wrap panels.
        d.Margin = new Thickness(0, 4, 6, 0);
        return d;
    }

    /// <summary>Randevu kartındaki paketten düşme notu; yoksa boş.</summary>
    private static string PaketBilgi(Uygulama app, Kayit r)
    {
        // With no package link the note is an empty string, and RandevuKarti then leaves the note
        // out.
        if (Cevir.Bos(r["paket_satis_id"]))
        {
            return string.Empty;
        }

        var p = app.Bul("paket_satis", r.Tam("paket_satis_id"));
        // A missing package record also gives an empty string. With 3 sessions left of 10, the
        // text ends "3 / 10 kaldı".
        return p == null
            ? string.Empty
            : "Paket " + p.Metin("no") + ": " + p.Tam("kalan_seans").ToString(Inv) + " / " + p.Tam("seans_sayisi").ToString(Inv) + " kaldı";
    }

    /// <summary>
    /// Randevu durumunu değiştirir; tahakkuk eden ücret ve paketteki kalan
    /// seans sonuç bildiriminde gösterilir.
    /// </summary>
    private static void DurumDegistir(Uygulama app, SayfaBaglami b, long id, string yeni)
    {
        // Permission and existence are checked before any write. On failure an error is shown and
        // the method returns without announcing or refreshing.
        if (!app.Kimlik.Izin("randevu", "yaz") || app.Bul("randevu", id) == null)
        {
            app.Bildir("hata", "Randevu bulunamadı ya da değiştirme yetkiniz yok.");
            return;
        }

        string? mesaj = null;
        // The success notice appears only when Dene returns true and the message was built.
        if (DdArayuz.Dene(app, () =>
        {
            // Only these six statuses can be set from here. gec_iptal is shown elsewhere but is
            // not in this list.
            if (yeni is not ("planlandi" or "onaylandi" or "geldi" or "gelmedi" or "iptal" or "ertelendi"))
            {
                throw new Hata("Geçersiz durum.");
            }

            var alan = new Kayit { ["durum"] = yeni };
            if (yeni == "iptal")
            {
                // Only a cancellation stamps iptal_zamani. Any other status is saved alone.
                alan["iptal_zamani"] = Tr.Simdi();
            }

            app.Kaydet("randevu", alan, id);
            // The record is read again after saving, so the notice shows the stored status, fee
            // and package values rather than the requested ones.
            var guncel = app.Bul("randevu", id)!;
            mesaj = app.GorunumAdi("danisan", guncel.Tam("danisan_id")) + ": " + app.Goster("randevu", "durum", guncel["durum"]);
            // A fee is reported only when it is positive and the stored status is not geldi.
            if (guncel.Ondalik("tahakkuk_tutari") > 0m && guncel.Metin("durum") != "geldi")
            {
                mesaj += " · politika gereği " + Tr.ParaBicim(guncel["tahakkuk_tutari"]) + " ücret tahakkuk etti";
            }

            if (!Cevir.Bos(guncel["paket_satis_id"]))
            {
                var p = app.Bul("paket_satis", guncel.Tam("paket_satis_id"));
                // A package link that no longer resolves is reported as 0 remaining sessions.
                mesaj += " · paket kalan seans: " + (p?.Tam("kalan_seans") ?? 0).ToString(Inv);
            }
        }) && mesaj != null)
        {
            app.Bildir("basari", mesaj + ".");
        }

        // The announce and refresh steps also run when Dene reports failure, so the page redraws
        // from whatever is stored.
        KayitIslemleri.Duyur("randevu", id);
        b.Yenile();
    }

    // ============ Uzman sütunu ============

    private static Border UzmanSutunu(Uygulama app, SayfaBaglami b, Kayit? u, long uid, List<Kayit> liste, string tarih, bool yazabilir)
    {
        // With no specialist record, or an empty takvim_rengi, the colour falls back to a fixed
        // default for the top stripe.
        var renk = u != null && u.Metin("takvim_rengi").Length > 0 ? u.Metin("takvim_rengi") : "#0f766e";
        var ic = new StackPanel();
        var antet = new StackPanel();
        antet.Children.Add(Ui.Yazi(u != null ? ClinicHelpers.UzmanAdi(u) : "Uzman", boyut: 13, kalin: true));
        if (u != null && u.Metin("calisma_bas").Length > 0)
        {
            // Working hours are padded, then cut to five characters. "09:00:00" becomes "09:00",
            // while a shorter value stays padded with spaces.
            antet.Children.Add(Ui.Yazi(ClinicHelpers.Metin(u["calisma_bas"]).PadRight(5)[..5] + "–" + ClinicHelpers.Metin(u["calisma_bit"]).PadRight(5)[..5],
                true, boyut: 11.5));
        }

        if (yazabilir)
        {
            // The quick-add start time is the working start when it has at least five characters,
            // otherwise 09:00. ":00" seconds are appended, and the specialist is preset.
            var bas = u != null && u.Metin("calisma_bas").Length >= 5 ? u.Metin("calisma_bas")[..5] : "09:00";
            antet.Children.Add(Kucuk(Ui.Buton("Randevu", "hayalet", "ekle", () =>
            {
                if (Gezgin.YeniKayit("randevu", new { uzman_id = uid, baslangic = tarih + " " + bas + ":00" }) != null)
                {
                    b.Yenile();
                }
            })));
        }

        ic.Children.Add(new Border
        {
            BorderThickness = new Thickness(0, 4, 0, 0), BorderBrush = new SolidColorBrush(RenkAraclari.Coz(renk)),
            Padding = new Thickness(12, 10, 12, 10), Child = antet,
        });
        // An empty list gets a placeholder line under the header.
        if (liste.Count == 0)
        {
            var bos = Ui.Yazi("Randevu yok", true, boyut: 12, italik: true);
            bos.Margin = new Thickness(12, 4, 12, 14);
            ic.Children.Add(bos);
        }

        foreach (var r in liste)
        {
            ic.Children.Add(RandevuKarti(app, b, r, yazabilir));
        }

        var sutun = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = ic, VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };
        // Resource references follow theme changes at runtime, unlike a brush copied once.
        sutun.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        sutun.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return sutun;
    }

    private static Border RandevuKarti(Uygulama app, SayfaBaglami b, Kayit r, bool yazabilir)
    {
        // A start that does not parse falls back to the current time. A missing end uses the
        // start, so such a card shows the same time on both sides, such as 10:00–10:00.
        var bas = Cevir.Tarih(r["baslangic"]) ?? Saat.Simdi;
        var bit = Cevir.Tarih(Cevir.Bos(r["bitis"]) ? r["baslangic"] : r["bitis"]) ?? bas;
        var durum = r.Metin("durum");
        var ic = new StackPanel();
        var ustSatir = new DockPanel();
        var saat = Ui.Yazi(bas.ToString("HH:mm", Inv) + "–" + bit.ToString("HH:mm", Inv), boyut: 13, kalin: true);
        saat.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        // The time is docked left. The badge, added last, fills the rest of the DockPanel, and
        // right alignment pushes it to the edge.
        var rozet = Ui.SecimRozeti(app, "randevu", "durum", r["durum"]);
        if (rozet is FrameworkElement rozetKenar)
        {
            rozetKenar.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        }

        DockPanel.SetDock(saat, Dock.Left);
        ustSatir.Children.Add(saat);
        ustSatir.Children.Add(rozet);
        ic.Children.Add(ustSatir);

        var danisanId = r.Tam("danisan_id");
        var adAlani = app.GorunumAdi("danisan", danisanId);
        // The client name becomes a link only when the user can read clients and has access to
        // this record. Otherwise it is plain italic text.
        if (app.Kimlik.Izin("danisan", "oku") && app.Motor.ErisimVar("danisan", danisanId))
        {
            var baglanti = Ui.Baglanti(adAlani, () => Gezgin.Ac("danisan", danisanId));
            baglanti.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            baglanti.Margin = new Thickness(0, 4, 0, 0);
            ic.Children.Add(baglanti);
        }
        else
        {
            var etiket = Ui.Yazi(adAlani, italik: true);
            etiket.Margin = new Thickness(0, 4, 0, 0);
            ic.Children.Add(etiket);
        }

        var link = r.Metin("gorusme_linki");
        // The place is chosen in this order: online gives "Online"; otherwise the room's display
        // text if it is not empty; otherwise "Kurumda" for kurum; otherwise "Ofis".
        var yer = r.Metin("yer") == "online"
            ? "Online"
            : (app.Goster("randevu", "oda", r["oda"]) is var oda && oda.Length > 0 ? oda
                : r.Metin("yer") == "kurum" ? "Kurumda" : "Ofis");
        var ikinci = new WrapPanel();
        // For online appointments with a link, the place text is left empty and the link is shown
        // right after the service name.
        ikinci.Children.Add(Ui.Yazi(app.GorunumAdi("hizmet", r.Tam("hizmet_id")) + " · " + (r.Metin("yer") == "online" && link.Length > 0 ? "" : yer),
            true, boyut: 11.5, italik: true));
        if (r.Metin("yer") == "online" && link.Length > 0)
        {
            var baglanti = Ui.Baglanti("Online görüşme ↗", () => Ileti.Baglanti(link));
            baglanti.FontSize = 11.5;
            ikinci.Children.Add(baglanti);
        }

        ic.Children.Add(ikinci);
        var ekNotlar = new List<string>();
        var paketNotu = PaketBilgi(app, r);
        if (paketNotu.Length > 0)
        {
            ekNotlar.Add(paketNotu);
        }

        // The accrued fee appears only for statuses other than geldi, matching the notice in
        // DurumDegistir.
        if (r.Ondalik("tahakkuk_tutari") > 0m && durum != "geldi")
        {
            ekNotlar.Add("Tahakkuk: " + Tr.ParaBicim(r["tahakkuk_tutari"]));
        }

        if (ekNotlar.Count > 0)
        {
            ic.Children.Add(Ui.Yazi(string.Join(" · ", ekNotlar), boyut: 11.5, italik: true));
        }

        var dugmeler = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        var ayrinti = Kucuk(Ui.Buton("Kayıt", "baglanti", basinca: () => Gezgin.Ac("randevu", r.Id)));
        dugmeler.Children.Add(ayrinti);
        void AddStatusButton(string yeni, string etiket, string tur)
        {
            dugmeler.Children.Add(Kucuk(Ui.Buton(etiket, tur, basinca: () => DurumDegistir(app, b, r.Id, yeni))));
        }

        // Planned and confirmed appointments get Geldi, Gelmedi, İptal and Ertele buttons, plus
        // Onayladı when the status is planlandi. Every other status gets only Geri al, which saves
        // planlandi again.
        if (yazabilir)
        {
            if (durum is "planlandi" or "onaylandi")
            {
                AddStatusButton("geldi", "Geldi", "basari");
                AddStatusButton("gelmedi", "Gelmedi", "tehlike");
                AddStatusButton("iptal", "İptal", "ikincil");
                if (durum == "planlandi")
                {
                    AddStatusButton("onaylandi", "Onayladı", "hayalet");
                }

                AddStatusButton("ertelendi", "Ertele", "hayalet");
            }
            else
            {
                AddStatusButton("planlandi", "Geri al", "hayalet");
            }
        }

        ic.Children.Add(dugmeler);
        // The left border colour follows the status. Planned, confirmed and unknown statuses use
        // the accent brush.
        var kenar = durum switch
        {
            "geldi" => "OkBrush",
            "gelmedi" => "DangerBrush",
            "gec_iptal" => "WarnBrush",
            "iptal" or "ertelendi" => "LineStrongBrush",
            _ => "AccentBrush",
        };
        // Cancelled and postponed cards are faded to 70% opacity so active ones stand out.
        var kok = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(10, 0, 10, 10), CornerRadius = new CornerRadius(6), Child = ic,
            Opacity = durum is "iptal" or "ertelendi" ? 0.7 : 1d,
        };
        kok.SetResourceReference(Border.BorderBrushProperty, kenar);
        kok.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        return kok;
    }

    // ============ WhatsApp hatırlatma tablosu (Yarının hatırlatmaları) ============

    private static UIElement HatirlatmaTablosu(Uygulama app, SayfaBaglami b, List<Kayit> randevular,
        Dictionary<long, Kayit> uzmanlar, string tarih, bool yazabilir)
    {
        // The firm name setting is used when it is not empty, otherwise the application's defined
        // name. It signs the end of every message.
        var firma = app.Ayar("firma_adi") is { Length: > 0 } fa ? fa : app.Tanim.Ad;
        var iptalSaat = Cevir.Tam(app.SektorAyar("iptal_suresi_saat", 24));
        var satirlar = new List<object[]>();
        foreach (var r in randevular)
        {
            // Only planned or confirmed appointments need a reminder. When every row is skipped,
            // the table shows its empty text.
            if (r.Metin("durum") is not ("planlandi" or "onaylandi"))
            {
                continue;
            }

            var danisan = app.Bul("danisan", r.Tam("danisan_id"));
            var uzman = uzmanlar.TryGetValue(r.Tam("uzman_id"), out var uu) ? uu : app.Bul("uzman", r.Tam("uzman_id"));
            var bas = Cevir.Tarih(r["baslangic"]) ?? Saat.Simdi;
            var saat = bas.ToString("HH:mm", Inv);
            var yas = danisan != null ? ClinicHelpers.Yas(danisan["dogum_tarihi"]) : null;
            // Under-18 clients with a guardian phone are messaged on that number. An unknown age,
            // an adult or a missing guardian phone uses the client's own phone, and a missing
            // client gives an empty recipient.
            var alici = danisan != null && yas is < 18 && !Cevir.Bos(danisan["veli_telefon"])
                ? danisan.Metin("veli_telefon")
                : danisan?.Metin("telefon") ?? string.Empty;
            // Only the first space-separated word of the name is used in the greeting. An empty
            // name gives an empty greeting name.
            var ad = (danisan?.Metin("ad_soyad") ?? string.Empty).Split(' ')[0].Trim();
            var online = r.Metin("yer") == "online";
            // The message gives the date, weekday, time and specialist. Online appointments also
            // include the meeting link when one is set, and the cancellation notice repeats the
            // configured hour window.
            var metin = "Merhaba " + ad + ", " + Tr.TarihBicim(tarih) + " " + ClinicHelpers.GunAdi(tarih) + " saat " + saat + " için " +
                ClinicHelpers.UzmanAdi(uzman) + " ile " + (online
                    ? "online görüşmeniz bulunmaktadır." + (r.Metin("gorusme_linki").Length > 0 ? " Görüşme bağlantısı: " + r.Metin("gorusme_linki") : "")
                    : "randevunuz bulunmaktadır.") +
                " Katılamayacaksanız lütfen en az " + iptalSaat.ToString(Inv) + " saat önce bildiriniz. " + firma;
            // The button appears only when there is a recipient phone. The text is escaped with
            // EscapeDataString so spaces and symbols survive in the query. Opening the link does
            // not mark the reminder as sent.
            object mesaj = alici.Length > 0
                ? Kucuk(Ui.Buton("WhatsApp", "basari", "mesaj", () =>
                    Ileti.Baglanti("https://wa.me/" + Tr.TelefonUluslararasi(alici) + "?text=" + Uri.EscapeDataString(metin)), metin))
                : Ui.Rozet("Telefon yok", "gri");
            UIElement? gonderildi;
            // An existing send time is shown as a day, month and time badge. A value that does not
            // parse shows the current time instead.
            if (!Cevir.Bos(r["hatirlatma_zamani"]))
            {
                gonderildi = Ui.Rozet("Gönderildi · " + (Cevir.Tarih(r["hatirlatma_zamani"]) ?? Saat.Simdi).ToString("dd.MM HH:mm", Inv), "yesil");
            }
            else if (yazabilir)
            {
                var id = r.Id;
                // Marking stores the current time in hatirlatma_zamani. The announce and refresh
                // steps run whether or not the save succeeded.
                gonderildi = Kucuk(Ui.Buton("Gönderildi işaretle", "ikincil", "tik", () =>
                {
                    if (DdArayuz.Dene(app, () => app.Kaydet("randevu", new Kayit { ["hatirlatma_zamani"] = Tr.Simdi() }, id)))
                    {
                        app.Bildir("basari", "Hatırlatma gönderildi olarak işaretlendi.");
                    }

                    KayitIslemleri.Duyur("randevu", id);
                    b.Yenile();
                }));
            }
            else
            {
                // A read-only user with nothing sent sees an empty Durum cell.
                gonderildi = null;
            }

            // The Yer column uses only online, the room's display text or "Ofis". Unlike the
            // cards, it has no "Kurumda" case.
            var yer = app.Goster("randevu", "oda", r["oda"]);
            satirlar.Add(new object[]
            {
                saat,
                danisan?.Metin("ad_soyad") ?? string.Empty,
                Tr.TelefonBicim(alici),
                ClinicHelpers.UzmanAdi(uzman),
                online ? "Online" : (yer.Length > 0 ? yer : "Ofis"),
                mesaj,
                gonderildi!,
            });
        }

        // The seven header columns match the seven values in each row, in order. Danışan and Uzman
        // take 1.3 star widths.
        return Ui.Tablo(
            new[]
            {
                new TabloSutunu("Saat"), new TabloSutunu("Danışan", false, "1.3*"), new TabloSutunu("Telefon"),
                new TabloSutunu("Uzman", false, "1.3*"), new TabloSutunu("Yer"), new TabloSutunu("Mesaj"), new TabloSutunu("Durum"),
            },
            satirlar,
            bosMetni: Tr.TarihBicim(tarih) + " için hatırlatılacak randevu yok.");
    }
}
