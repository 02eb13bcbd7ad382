/*
 * Builds the WPF page for giving a client a rating scale, rendering its content from the page
 * context's "danisan" and "olcek" parameters. When no accessible client is selected, it lists the
 * latest applications whose repeat date falls within the next seven days. Otherwise it builds a
 * table with one radio-button group per item, saves the chosen points, and reads the stored total,
 * severity, change and risk flag back to show a notification. Below that form it adds a bar chart
 * and a table of that client's past applications of the same scale. Each selector, row button and
 * save action changes the parameters and reloads through ApplyParameters or navigation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace DanisanDefteri;

/// <summary>Ölçek uygulama ekranı: danışan seçimi + tablolu madde/şık ekranı. Tekrar zamanı gelen ölçekler ve uygulama geçmişi + seyir grafiği.</summary>
public static class OlcekUygulaSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids, points and parameter values free of locale-specific digit
    /// formatting.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A missing or non-numeric parameter becomes 0, which means no client is selected.
        var danisanId = ClinicHelpers.Metin(b.Al("danisan")) is { } d && Cevir.SayisalMi(d) ? Cevir.Tam(d) : 0L;
        // A client the user may not access is treated as not selected, so the page falls back to
        // the due list.
        if (danisanId != 0 && !app.Motor.ErisimVar("danisan", danisanId)) danisanId = 0;
        var kod = ClinicHelpers.Metin(b.Al("olcek"));
        // An unknown or missing scale code falls back to "phq9", so the dictionary lookup below
        // cannot miss.
        if (!ClinicHelpers.Olcekler.ContainsKey(kod)) kod = "phq9";
        var olcek = ClinicHelpers.Olcekler[kod];
        // Only active or pre-interview clients, narrowed by the access condition and sorted by
        // name.
        var danisanlar = app.Listele("danisan", new Kosul { ["durum"] = new[] { "aktif", "on_gorusme" } } + app.Motor.ErisimKosulu("danisan"), "ad_soyad ASC");
        var danisanSecim = Ui.Secim(null, danisanlar.Select(d => new SecimOgesi(d.Id.ToString(Inv), $"{d.Metin("ad_soyad")} ({d.Metin("dosya_no")})")), danisanId == 0 ? null : danisanId.ToString(Inv), "Danışan seçin…");
        danisanSecim.Width = 300;
        var olcekSecim = Ui.Secim(null, ClinicHelpers.Olcekler.Values.Select(o => new SecimOgesi(o.Kod, o.Ad)), kod);
        olcekSecim.Width = 280;
        // All parameters are cleared first so stale keys do not survive, and empty selections are
        // left out entirely before the refresh.
        void ApplyParameters(string? d, string? o)
        {
            b.Parametreler.Clear();
            if (!string.IsNullOrEmpty(d)) b.Parametreler["danisan"] = d;
            if (!string.IsNullOrEmpty(o)) b.Parametreler["olcek"] = o;
            b.Yenile();
        }
        var secimSatiri = new WrapPanel();
        foreach (var oge in new FrameworkElement[] { danisanSecim, olcekSecim, Ui.Buton("Aç", "ikincil", "liste", () => ApplyParameters(danisanSecim.SeciliDeger, olcekSecim.SeciliDeger)) })
        { oge.Margin = new Thickness(0, 4, 10, 4); secimSatiri.Children.Add(oge); }
        var icerik = Ui.Dikey(16, Ui.Kart(secimSatiri));
        if (danisanId == 0)
        {
            // Only rows flagged as the latest application and due on or before today plus 7 days,
            // at most 30, earliest first.
            var tekrar = app.Listele("olcek_uygulama",
                new Kosul { ["son_uygulama"] = 1, ["sonraki_tarih <="] = Tr.TarihEkle(Tr.Bugun(), 7, "day") } + app.Motor.ErisimKosulu("olcek_uygulama"),
                "sonraki_tarih ASC", 30);
            icerik.Children.Add(Ui.Uyari("PHQ-9 ve GAD-7 kamu kullanımına açık tarama ölçekleridir; tanı aracı değildir. Lisanslı ölçeklerin içeriği programla dağıtılmaz.", variant: "bilgi"));
            icerik.Children.Add(Ui.Kart(Ui.Tablo(
                new[] { new TabloSutunu("Danışan", Genis: "1.3*"), new TabloSutunu("Ölçek", Genis: "1.5*"), new TabloSutunu("Son uygulama", Genis: "1.6*"), new TabloSutunu("Tekrar zamanı"), new TabloSutunu(string.Empty) },
                tekrar.Select(k =>
                {
                    // A positive day difference is shown as a red overdue badge, for example 3
                    // becomes "3 gün geçti"; zero or negative shows a yellow "yaklaşıyor".
                    var gecmis = ClinicHelpers.GunFarki(k["sonraki_tarih"], Tr.Bugun());
                    // Both values are captured per row so the row's button reopens the page with
                    // that client and scale.
                    var satirDanisanId = k.Tam("danisan_id"); var olcekKodu = k.Metin("olcek_kodu");
                    return (object?[])[
                        app.GorunumAdi("danisan", satirDanisanId),
                        ClinicHelpers.Olcekler.TryGetValue(olcekKodu, out var o) ? o.Ad : olcekKodu,
                        $"{Tr.TarihBicim(k["tarih"])} · {k.Metin("toplam_puan")} puan · {k.Metin("siddet_duzeyi")}",
                        Ui.Yatay(6, Ui.Yazi(Tr.TarihBicim(k["sonraki_tarih"]), false, 13, false, false), gecmis > 0 ? Ui.Rozet($"{gecmis.ToString(Inv)} gün geçti", "kirmizi", true) : Ui.Rozet("yaklaşıyor", "sari", true)),
                        Ui.Buton("Uygula", "hayalet", "liste", () => ApplyParameters(satirDanisanId.ToString(Inv), olcekKodu))
                    ];
                }).ToList(), bosMetni: "Önümüzdeki 7 gün içinde tekrar zamanı gelen ölçek yok."), "Tekrar zamanı gelen ölçekler"));
            return new SayfaIcerigi(icerik);
        }
        // The non-null assertion relies on danisanId being nonzero and having passed the access
        // check above.
        var danisan = app.Bul("danisan", danisanId)!;
        // A random prefix keeps these radio groups from joining groups of any other radio buttons
        // that share a name.
        var grup = "olcek_" + Guid.NewGuid().ToString("N");
        var secimler = new List<RadioButton[]>();
        var sutunlar = new List<TabloSutunu> { new("#"), new("Madde", false, "*", 260, true) };
        sutunlar.AddRange(olcek.Secenekler.Select(s => new TabloSutunu($"{s.Metin} ({s.Puan.ToString(Inv)})")));
        var satirlar = new List<object[]>();
        for (var n = 0; n < olcek.Maddeler.Length; n++)
        {
            object madde = Ui.Yazi(olcek.Maddeler[n]);
            // RiskMadde is 1-based, hence the comparison with n + 1.
            if (olcek.RiskMadde == n + 1) madde = Ui.Dikey(4, Ui.Yazi(olcek.Maddeler[n]), Sol(Ui.Rozet("risk maddesi", "kirmizi", true)));
            // Each item gets its own group name, so only one option per row can be checked, and
            // Tag carries that option's points.
            var seceneklerButon = olcek.Secenekler.Select(s => new RadioButton { GroupName = grup + "_" + (n + 1).ToString(Inv), Tag = s.Puan, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = $"{(n + 1).ToString(Inv)}. madde: {s.Puan.ToString(Inv)}" }).ToArray();
            secimler.Add(seceneklerButon);
            var satir = new List<object?> { (n + 1).ToString(Inv), madde };
            satir.AddRange(seceneklerButon);
            satirlar.Add(satir.ToArray());
        }
        var yorum = Ui.Metin("Uzman yorumu (şifreli saklanır, isteğe bağlı)");
        var kaydet = Ui.Buton("Puanla ve kaydet", "ana", "hesap", () =>
        {
            // Answers keep item order; an unanswered item yields an empty string.
            var cevaplar = secimler.Select(r => r.FirstOrDefault(x => x.IsChecked == true)?.Tag is int k ? k.ToString(Inv) : string.Empty).ToList();
            long id = 0;
            if (!DdArayuz.Dene(app, () =>
            {
                // The throw happens inside Dene; when Dene returns false the handler stops before
                // reading any record.
                if (cevaplar.Contains(string.Empty)) throw new Hata("Tüm maddeler cevaplanmalı; boş bırakılan maddeler var.");
                // Answers are stored as comma-joined points, for example "0,2,1".
                id = app.Kaydet("olcek_uygulama", new Kayit { ["danisan_id"] = danisanId, ["olcek_kodu"] = kod, ["tarih"] = Tr.Simdi(), ["dolduran"] = "uzman_ekran", ["cevaplar"] = string.Join(",", cevaplar), ["uzman_yorumu"] = ClinicHelpers.Metin(yorum.Deger) });
            })) return;
            // The saved record is read back because total, severity, change and risk are not
            // computed on this page.
            var k = app.Bul("olcek_uygulama", id)!;
            var sonuc = $"{olcek.Ad}: {k.Metin("toplam_puan")} puan · {k.Metin("siddet_duzeyi")}";
            // Change is appended only when present, with a plus sign for positives: 4 gives "+4",
            // -2 gives "-2".
            var mesaj = sonuc + (k["degisim"] is DBNull or null ? string.Empty : " (önceki uygulamaya göre " + (k.Tam("degisim") > 0 ? "+" : string.Empty) + k.Tam("degisim").ToString(Inv) + ")") + ".";
            // A set risk flag raises an error-level notification with safety guidance instead of a
            // success message.
            if (k.Bool("risk_uyarisi")) app.Bildir("hata", mesaj + " RİSK MADDESİ İŞARETLENDİ: danışanla güvenlik değerlendirmesi yapın; acil durumda 112 Acil Çağrı Merkezi'ne yönlendirin.");
            else app.Bildir("basari", mesaj);
            KayitIslemleri.Duyur("olcek_uygulama", id);
            Gezgin.Ac("olcek_uygulama", id);
        });
        kaydet.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        var form = Ui.Dikey(12,
            Ui.Yazi(olcek.Yonerge, false, 13, true),
            Ui.Tablo(sutunlar, satirlar),
            Ui.Form((yorum, AlanGenisligi.Tam)),
            kaydet);
        // Each band is shown as Alt–Ust followed by its severity label.
        var bantlar = Ui.Rozet("Şiddet bantları: " + string.Join(" · ", olcek.Bantlar.Select(x => $"{x.Alt.ToString(Inv)}–{x.Ust.ToString(Inv)} {x.Siddet}")), "gri", true);
        icerik.Children.Add(Ui.Kart(form, olcek.Ad, bantlar));
        // Önceki uygulamalar + seyir grafiği
        var gecmis = app.Listele("olcek_uygulama", new Kosul { ["danisan_id"] = danisanId, ["olcek_kodu"] = kod }, "tarih ASC");
        if (gecmis.Count > 0)
        {
            // The chart series stays in ascending date order.
            var seri = gecmis.Select(u => (Tr.TarihBicim(u["tarih"]), Cevir.Double(u["toplam_puan"]))).ToList();
            // The table lists newest first, and this reversed list is kept so a clicked row index
            // maps to the same record.
            var tersten = Enumerable.Reverse(gecmis).ToList();
            // A missing change shows a dash; present values are formatted by Isaretli.
            var gecmisSatirlar = tersten.Select(u => (object?[])[Ui.Baglanti(Tr.TarihSaatBicim(u["tarih"]), () => Gezgin.Ac("olcek_uygulama", u.Id)), u.Metin("toplam_puan"), u.Metin("siddet_duzeyi"), u["degisim"] is DBNull or null ? "—" : ClinicHelpers.Isaretli(u.Ondalik("degisim")), u.Bool("risk_uyarisi") ? Ui.Rozet("Risk", "kirmizi", true) : null]).ToList();
            var gecmisKart = Ui.Kart(Ui.Dikey(12,
                Ui.CubukGrafik(seri, "sayi", 150, "ana"),
                Ui.Tablo(new[] { new TabloSutunu("Tarih", Genis: "*"), new TabloSutunu("Puan", true), new TabloSutunu("Şiddet", Genis: "*"), new TabloSutunu("Değişim", true), new TabloSutunu(string.Empty) }, gecmisSatirlar, null, i => Gezgin.Ac("olcek_uygulama", tersten[i].Id), "Kayıt bulunamadı.", true, null, false)), "Puan seyri");
            icerik.Children.Add(gecmisKart);
        }
        return new SayfaIcerigi(icerik) { AltBaslik = (danisan?.Metin("ad_soyad") ?? string.Empty) + " · " + olcek.Ad };
    }

    /// <summary>
    /// Left-aligns the element in place and returns it so it can be used inline.
    /// </summary>
    static FrameworkElement Sol(FrameworkElement e) { e.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; return e; }
}
