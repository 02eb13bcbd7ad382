/*
 * Shows payment records for a date range, filtered by receipt status and specialist, with totals,
 * a per-specialist summary and a detail table. Authorized roles can record an e-SMM number inline,
 * and the list can be exported to a spreadsheet for the accountant. Render reads its filters from
 * the page context's parameters. Changing a filter writes the parameters back and calls Yenile,
 * which builds the page again from them. EsmmKaydet and Aktar run as button callbacks, and both
 * use Bilgi to resolve a client's display name and tax identity. Refunds count as negative amounts
 * in every total.
 */
namespace DanisanDefteri;

using System.Globalization;
using System.Windows;
using CY.Belge;
using CY.Veri;
using CY.Arayuz;

/// <summary>e-Serbest Meslek Makbuzu takibi ve mali müşavire aktarım.</summary>
public static class EsmmTakipSayfasi
{
    /// <summary>
    /// Ids and yyyy-MM-dd strings are formatted with the invariant culture, so parameters and date
    /// parsing don't depend on the user's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    sealed record DanisanBilgi(string Ad, string Kimlik, string Adres);

    /// <summary>
    /// For the corporate withholding billing type, the name is the institution title when it is
    /// non-empty, otherwise the person's name. The identity is the VKN for corporate billing and
    /// the TCKN otherwise. A missing client row becomes an empty Kayit rather than null.
    /// </summary>
    static DanisanBilgi Bilgi(Uygulama app, long id)
    {
        var d = app.Db.Satir("SELECT `ad_soyad`, `tckn`, `fatura_tipi`, `kurum_unvani`, `kurum_vkn`, `adres` FROM `danisan` WHERE `id` = ?", id) ?? new Kayit();
        bool kurum = d.Metin("fatura_tipi") == "kurumsal_stopajli";
        return new DanisanBilgi(kurum && d.Metin("kurum_unvani").Length > 0 ? d.Metin("kurum_unvani") : d.Metin("ad_soyad"),
            kurum ? d.Metin("kurum_vkn") : d.Metin("tckn"), d.Metin("adres"));
    }

    public static object Render(Uygulama app, SayfaBaglami b)
    {
        string bas = Alan.TarihCoz(ClinicHelpers.Metin(b.Al("bas"))) ?? Tr.AyBasi();
        string bit = Alan.TarihCoz(ClinicHelpers.Metin(b.Al("bit"))) ?? Tr.AySonu();
        // Both values are yyyy-MM-dd, so an ordinal string comparison orders them like dates. A
        // reversed range is swapped instead of producing an empty list.
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        // A missing or empty status parameter means "hepsi", which lists every status.
        string durum = ClinicHelpers.Metin(b.Al("durum")) is { Length: > 0 } secilen ? secilen : "hepsi";
        string uzmanRaw = ClinicHelpers.Metin(b.Al("uzman"));
        // A non-numeric or absent specialist parameter gives 0, meaning no specialist filter.
        long uzmanFiltre = Cevir.SayisalMi(uzmanRaw) ? Cevir.Tam(uzmanRaw) : 0;
        // The specialist role is always limited to its own id, whatever the parameter says.
        if (app.Kimlik.Rol == "uzman") uzmanFiltre = ClinicHelpers.UzmanId(app);
        // Only administrators, accountants and specialists get the inline receipt-number editor.
        bool kayitErisim = app.Kimlik.Yonetici || app.Kimlik.Rol is "mali_musavir" or "uzman";

        Kosul k = new() { ["tarih >="] = bas, ["tarih <="] = bit };
        // Only the three known statuses add a condition, so "hepsi" or any unknown value leaves
        // status unfiltered.
        if (durum is "kesilecek" or "kesildi" or "gerek_yok") k["makbuz_durumu"] = durum;
        if (uzmanFiltre != 0) k["uzman_id"] = uzmanFiltre;
        // The engine's access condition is combined with the filters, and ordering by date then id
        // keeps rows with the same date in a stable order.
        var tahsilatlar = app.Listele("tahsilat", k + app.Motor.ErisimKosulu("tahsilat"), "tarih ASC, id ASC");

        // This id-to-name map feeds the specialist picker and both tables. Ids missing from it
        // fall back to GorunumAdi in the summary and to an empty string in the detail rows.
        var uzmanlar = app.Listele("uzman", new Kosul(), "ad_soyad ASC")
            .ToDictionary(u => u.Id, u => ClinicHelpers.UzmanAdi(u));

        // ParseExact cannot fail here because bas and bit come from TarihCoz or the month helpers,
        // which the comparison above already treats as yyyy-MM-dd.
        DateTime basGir = DateTime.ParseExact(bas, "yyyy-MM-dd", Inv), bitGir = DateTime.ParseExact(bit, "yyyy-MM-dd", Inv);
        var basGirdi = Ui.Tarih(null, basGir);
        basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, bitGir);
        bitGirdi.Width = 150;

        var durumSecim = Ui.Secim(null, [
            new("hepsi", "Tüm durumlar"),
            new("kesilecek", "Kesilecek"),
            new("kesildi", "Kesildi"),
            new("gerek_yok", "Gerek yok / iade"),
        ], durum);
        durumSecim.Width = 170;

        // The picker stays null for the specialist role. The filter panel skips it, and Filtrele
        // then passes 0.
        SecimAlani? uzmanSecim = null;
        if (app.Kimlik.Rol != "uzman")
        {
            uzmanSecim = Ui.Secim(null, uzmanlar.Select(kv => new SecimOgesi(kv.Key.ToString(Inv), kv.Value)), uzmanFiltre != 0 ? uzmanFiltre.ToString(Inv) : null, "Tüm uzmanlar");
            uzmanSecim.Width = 220;
        }

        // All parameters are cleared first, so a stale specialist key disappears when "all" is
        // chosen. Yenile then runs Render again with the new values.
        void FiltreUygula(string yBas, string yBit, string yDurum, long yUzman)
        {
            b.Parametreler.Clear();
            b.Parametreler["bas"] = yBas;
            b.Parametreler["bit"] = yBit;
            b.Parametreler["durum"] = yDurum;
            if (yUzman != 0) b.Parametreler["uzman"] = yUzman.ToString(Inv);
            b.Yenile();
        }

        // The control values are read at click time. An emptied date picker keeps the range
        // currently shown.
        void Filtrele() => FiltreUygula(
            basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas,
            bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit,
            durumSecim.SeciliDeger ?? "hepsi",
            uzmanSecim != null && Cevir.SayisalMi(uzmanSecim.SeciliDeger) ? Cevir.Tam(uzmanSecim.SeciliDeger) : 0);

        // Seçilen aralıktaki istatistikler (filtrelenmiş liste üzerinden — aynı tarih aralığı).
        decimal toplamTutar = 0, toplamBrut = 0, toplamKdv = 0, toplamStopaj = 0;
        long kesilecek = 0;
        var uzmanOzet = new Dictionary<long, decimal[]>(); // [brüt, kdv, stopaj, tutar, kesilecek-adet, toplam-adet]
        foreach (var t in tahsilatlar)
        {
            // A refund subtracts its amounts but still adds 1 to the record count. For example, a
            // sale of 1000 and a refund of 200 give a total of 800 over 2 records.
            decimal isaret = t.Bool("iade_mi") ? -1 : 1;
            long uid = t.Tam("uzman_id");
            // Each specialist's array is created the first time one of their records appears.
            if (!uzmanOzet.TryGetValue(uid, out var u)) uzmanOzet[uid] = u = new decimal[6];
            u[0] += isaret * t.Ondalik("brut_ucret");
            u[1] += isaret * t.Ondalik("kdv_tutari");
            u[2] += isaret * t.Ondalik("stopaj_tutari");
            u[3] += isaret * t.Ondalik("tutar");
            u[5] += 1;
            // Pending receipts are counted whether or not the record is a refund.
            if (t.Metin("makbuz_durumu") == "kesilecek") { u[4] += 1; kesilecek++; }
            toplamBrut += isaret * t.Ondalik("brut_ucret");
            toplamKdv += isaret * t.Ondalik("kdv_tutari");
            toplamStopaj += isaret * t.Ondalik("stopaj_tutari");
            toplamTutar += isaret * t.Ondalik("tutar");
        }

        var donem = Ui.Yazi("Dönem", false, 13, true, false);
        donem.VerticalAlignment = VerticalAlignment.Center;
        var filtrePaneli = new System.Windows.Controls.WrapPanel();
        // The null specialist picker is skipped by the loop below.
        foreach (UIElement? oge in new UIElement?[] { donem, basGirdi, bitGirdi, durumSecim, uzmanSecim, Ui.Buton("Listele", "ikincil", "filtre", Filtrele) })
        {
            if (oge is null) continue;
            if (oge is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 10, 4);
            filtrePaneli.Children.Add(oge);
        }
        var icerik = Ui.Dikey(16, Ui.Kart(filtrePaneli));

        // The pending-count card turns red as soon as a single receipt is still to be issued.
        icerik.Children.Add(Ui.DengeliIzgara([
            Ui.Istatistik("Tahsil edilen", Tr.ParaBicim(toplamTutar), "para", "yesil", $"{Tr.TarihBicim(bas)} – {Tr.TarihBicim(bit)}"),
            Ui.Istatistik("Brüt ücret", Tr.ParaBicim(toplamBrut), "hesap", "mavi"),
            Ui.Istatistik("KDV / stopaj", Tr.ParaBicim(toplamKdv), "yuzde", "mor", $"Stopaj: {Tr.ParaBicim(toplamStopaj)}"),
            Ui.Istatistik("e-SMM kesilecek", kesilecek.ToString(Inv), "fis", kesilecek > 0 ? "kirmizi" : "yesil"),
        ]));

        // Uzman bazlı özet — birden çok uzman varsa müşavir için özellikle faydalı.
        var ozet = uzmanOzet.Select(kv => (object[])[
            uzmanlar.TryGetValue(kv.Key, out var an) ? an : app.GorunumAdi("uzman", kv.Key),
            ((long)kv.Value[5]).ToString(Inv),
            Tr.ParaBicim(kv.Value[0]),
            Tr.ParaBicim(kv.Value[1]),
            Tr.ParaBicim(kv.Value[2]),
            Tr.ParaBicim(kv.Value[3]),
            Sag(Ui.Rozet(((long)kv.Value[4]).ToString(Inv), kv.Value[4] > 0 ? "kirmizi" : "yesil", true)),
        ]).ToList();
        icerik.Children.Add(Ui.Kart(Ui.Tablo([
            new TabloSutunu("Uzman", false, "2*"), new TabloSutunu("Adet", true), new TabloSutunu("Brüt", true), new TabloSutunu("KDV", true),
            new TabloSutunu("Stopaj", true), new TabloSutunu("Tahsil", true), new TabloSutunu("Kesilecek", true)],
            ozet, null, null, "Bu dönemde tahsilat yok.", true, null, true),
            "Uzman bazlı özet"));

        string bugun = Tr.Bugun();
        var satirlar = new List<object[]>();
        foreach (var t in tahsilatlar)
        {
            // Bilgi queries the database once for each listed record.
            var d = Bilgi(app, t.Tam("danisan_id"));
            // Bekleme süresi: e-SMM numarası girilmemiş kesilecek tahsilat — kaç gündür bekliyor bildiriyoruz.
            int gunFarki = t.Metin("makbuz_durumu") == "kesilecek" ? ClinicHelpers.GunFarki(t["tarih"], bugun) : 0;
            // The id is copied to a local so the click handlers below capture this row's record.
            long tid = t.Id;
            UIElement? durumCell;
            // The editor appears only for pending records when the user may edit. Otherwise the
            // cell shows the stored number and date, or nothing if no number has been entered.
            if (t.Metin("makbuz_durumu") == "kesilecek" && kayitErisim)
            {
                // Doğrudan kayıt üzerinden e-SMM girilebilir — ayrı bir onay sayfasına gitmeye gerek kalmasın.
                var no = Ui.Metin(null, null, "e-SMM no");
                no.Width = 236;
                var tarih = Ui.Tarih(null, Saat.Bugun);
                tarih.Width = 140;
                // The number and date are read from the controls when the button is clicked, not
                // when the row is built.
                var kaydet = Ui.Buton("Kesildi", "basari", "tik", () => EsmmKaydet(app, b, tid, ClinicHelpers.Metin(no.Deger), tarih.Deger));
                durumCell = Ui.Dikey(4, no, Ui.Yatay(6, tarih, kaydet));
            }
            else durumCell = t.Metin("esmm_no").Length > 0 ? Ui.IkiSatir(t.Metin("esmm_no"), Tr.TarihBicim(t["esmm_tarihi"])) : null;

            UIElement? cell;
            // The waiting badge is added only once a pending record is at least one day old.
            if (gunFarki >= 1)
                cell = Ui.Dikey(4, Sol(Ui.SecimRozeti(app, "tahsilat", "makbuz_durumu", t["makbuz_durumu"])), Sol(Ui.Rozet($"{gunFarki} gündür bekliyor", "kirmizi", true)));
            else cell = Ui.SecimRozeti(app, "tahsilat", "makbuz_durumu", t["makbuz_durumu"]);

            // The cells follow the column order below. Only the collected amount is negated for
            // refunds; gross, VAT and withholding are shown unsigned.
            satirlar.Add([
                Ui.Baglanti(t.Metin("no"), () => Gezgin.Ac("tahsilat", tid)),
                Tr.TarihBicim(t["tarih"]),
                Ui.IkiSatir(d.Ad, d.Kimlik.Length > 0 ? d.Kimlik : "TCKN/VKN yok"),
                uzmanlar.TryGetValue(t.Tam("uzman_id"), out var u) ? u : string.Empty,
                Ui.SecimRozeti(app, "tahsilat", "fatura_tipi", t["fatura_tipi"]),
                Tr.ParaBicim(t["brut_ucret"]),
                Tr.ParaBicim(t["kdv_tutari"]),
                Tr.ParaBicim(t["stopaj_tutari"]),
                Tr.ParaBicim(t.Bool("iade_mi") ? -t.Ondalik("tutar") : t.Ondalik("tutar")),
                cell, durumCell]);
        }

        icerik.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo([
            new TabloSutunu("No"), new TabloSutunu("Tarih"), new TabloSutunu("Danışan / kurum", false, "1.6*", 150), new TabloSutunu("Uzman", false, "1.2*", 120),
            new TabloSutunu("Tip"), new TabloSutunu("Brüt", true), new TabloSutunu("KDV", true), new TabloSutunu("Stopaj", true),
            new TabloSutunu("Tahsil", true), new TabloSutunu("e-SMM"), new TabloSutunu(string.Empty)],
            satirlar, null, null, "Seçilen ölçütlere uyan tahsilat yok.", true, null, false), 1240), "Tahsilatlar"));
        icerik.Children.Add(Ui.Ipucu("e-Serbest meslek makbuzu GİB e-SMM portalında ya da özel entegratörünüzde düzenlenir; burada yalnızca numarası işlenir ve kesilmeyenler takip edilir. Kurumsal (stopajlı) danışanda tahsil edilen = brüt − stopaj + KDV. Oranları mali müşavirinizle teyit edin."));
        // The export uses the list fetched during this render, so it matches the rows on screen
        // rather than any unapplied filter changes.
        return new SayfaIcerigi(icerik) { Aksiyonlar = { Ui.Buton("Mali müşavire aktar (Excel)", "ikincil", "indir", () => Aktar(app, tahsilatlar, bas, bit)) } };
    }

    static FrameworkElement Sag(FrameworkElement e) { e.HorizontalAlignment = HorizontalAlignment.Right; return e; }
    static UIElement Sol(UIElement e) { if (e is FrameworkElement f) f.HorizontalAlignment = HorizontalAlignment.Left; return e; }


    /// <summary>
    /// The record must exist, the role must be allowed and the engine must grant row access before
    /// anything is written. An empty number is raised inside Dene, and only a true result from Dene
    /// shows the success notice.
    /// </summary>
    static void EsmmKaydet(Uygulama app, SayfaBaglami b, long id, string no, DateTime? tarih)
    {
        var k = app.Bul("tahsilat", id);
        bool kayitYetkiliMi = app.Kimlik.Yonetici || app.Kimlik.Rol is "mali_musavir" or "uzman";
        if (k is null || !kayitYetkiliMi || !app.Motor.ErisimVar("tahsilat", id)) { app.Bildir("hata", "Tahsilat bulunamadı ya da yetkiniz yok."); return; }
        if (DdArayuz.Dene(app, () =>
        {
            if (no.Length == 0) throw new Hata("e-SMM numarasını yazın.");
            app.Kaydet("tahsilat", new Kayit
            {
                ["makbuz_durumu"] = "kesildi",
                ["esmm_no"] = no,
                ["esmm_tarihi"] = (tarih ?? Saat.Bugun).ToString("yyyy-MM-dd", Inv),
            }, id);
        }))
            app.Bildir("basari", k.Metin("no") + " için e-SMM kaydedildi: " + no);
        // The change announcement and the page refresh run after the attempt, whether it succeeded
        // or not.
        KayitIslemleri.Duyur("tahsilat", id);
        b.Yenile();
    }

    /// <summary>Seçilen dönemin e-SMM listesini mali müşavir için (Excel) dışa aktarır.</summary>
    static void Aktar(Uygulama app, List<Kayit> tahsilatlar, string bas, string bit)
    {
        // Amounts use Turkish number formatting with two decimals. The "0.00" format adds no group
        // separator, so 1234.5 becomes "1234,50".
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        string[] basliklar =
        [
            "Tahsilat no", "Tarih", "Uzman", "Uzman TCKN", "Danışan / kurum", "TCKN / VKN", "Makbuz tipi", "Ödeme şekli",
            "Brüt ücret", "KDV oranı", "KDV", "Stopaj oranı", "Stopaj", "Tahsil edilen", "İade", "e-SMM durumu", "e-SMM no", "e-SMM tarihi",
        ];
        string Tl(object? x) => Cevir.Ondalik(x).ToString("0.00", tr);
        var satirlar = new List<IReadOnlyList<object?>>();
        foreach (var t in tahsilatlar)
        {
            var d = Bilgi(app, t.Tam("danisan_id"));
            // The specialist is looked up for each row. A missing specialist leaves the name and
            // TCKN columns empty.
            var u = app.Bul("uzman", t.Tam("uzman_id"));
            // The values follow the header order. Unlike the screen, the collected amount is
            // exported unsigned, and the İade column marks refunds.
            satirlar.Add([t.Metin("no"), Tr.TarihBicim(t["tarih"]), u?.Metin("ad_soyad") ?? string.Empty, u?.Metin("tckn") ?? string.Empty,
                d.Ad, d.Kimlik, app.Goster("tahsilat", "fatura_tipi", t["fatura_tipi"]), app.Goster("tahsilat", "odeme_sekli", t["odeme_sekli"]),
                Tl(t["brut_ucret"]), Tr.SayiKisa(t["kdv_orani"]), Tl(t["kdv_tutari"]), Tr.SayiKisa(t["stopaj_orani"]), Tl(t["stopaj_tutari"]), Tl(t["tutar"]),
                t.Bool("iade_mi") ? "Evet" : "Hayır",
                app.Goster("tahsilat", "makbuz_durumu", t["makbuz_durumu"]), t.Metin("esmm_no"), Tr.TarihBicim(t["esmm_tarihi"])]);
        }
        // An empty list produces a notice and no file.
        if (satirlar.Count == 0) { app.Bildir("bilgi", "Seçilen dönemde aktarılacak tahsilat yok."); return; }
        // The file name is built from the start and end of the selected range.
        DisaAktar.Tablo(app, $"esmm-listesi-{bas}_{bit}", "e-SMM listesi", basliklar, satirlar);
    }
}
