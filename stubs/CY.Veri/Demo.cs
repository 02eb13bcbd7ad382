// Stand-in for the CY platform (CY.Veri): seeded demo values and the decision-test runner.
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Reproducible demo values after <see cref="Tohum"/>: Turkish names, ids, phones and addresses.</summary>
public static class Demo
{
    static Random r = new(1);

    static readonly string[] Adlar = { "Ayşe", "Fatma", "Zeynep", "Elif", "Merve", "Büşra", "Selin", "Deniz", "Ece", "Gizem",
        "Mehmet", "Mustafa", "Ahmet", "Ali", "Emre", "Burak", "Can", "Kerem", "Murat", "Oğuz" };
    static readonly string[] Soyadlar = { "Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Yıldırım", "Öztürk", "Aydın",
        "Özdemir", "Arslan", "Doğan", "Kılıç", "Aslan", "Çetin", "Koç", "Kurt", "Özkan", "Şimşek", "Polat" };
    static readonly string[] Mahalleler = { "Fethiye", "Beşevler", "Görükle", "Ataevler", "Konak", "Hürriyet", "Yeşiltepe", "Çamlıca" };
    static readonly string[] Sokaklar = { "Lale", "Menekşe", "Çınar", "Akasya", "Zambak", "Defne", "Papatya", "Ihlamur" };
    static readonly string[] Ilceler = { "Nilüfer", "Osmangazi", "Yıldırım", "Mudanya", "Gemlik" };

    public static void Tohum(int tohum) => r = new Random(tohum);

    public static T Sec<T>(IReadOnlyList<T> secenekler) => secenekler[r.Next(secenekler.Count)];

    /// <summary>A whole number from min to max, both included.</summary>
    public static long Sayi(long min, long max) => r.NextInt64(min, max + 1);

    public static decimal Ondalik(decimal min, decimal max, int basamak) =>
        Math.Round(min + (decimal)r.NextDouble() * (max - min), basamak, MidpointRounding.AwayFromZero);

    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);

    public static string Telefon() => $"05{Sayi(30, 59)} {Sayi(100, 999)} {Sayi(10, 99)} {Sayi(10, 99)}";

    public static string Eposta(string adSoyad)
    {
        var sade = new StringBuilder();
        foreach (var c in adSoyad.ToLower(Tr.Kultur).Normalize(NormalizationForm.FormD))
        {
            var x = c switch { 'ı' => 'i', ' ' => '.', _ => c };
            if (x is >= 'a' and <= 'z' or '.') sade.Append(x);
        }
        return sade + "@ornek.com.tr";
    }

    public static string Adres(string il) =>
        $"{Sec(Mahalleler)} Mah. {Sec(Sokaklar)} Sok. No:{Sayi(1, 120)} D:{Sayi(1, 20)} {Sec(Ilceler)}/{il}";

    /// <summary>An 11-digit TCKN with valid check digits.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        d[0] = (int)Sayi(1, 9);
        for (int i = 1; i < 9; i++) d[i] = (int)Sayi(0, 9);
        int tek = d[0] + d[2] + d[4] + d[6] + d[8], cift = d[1] + d[3] + d[5] + d[7];
        d[9] = ((tek * 7 - cift) % 10 + 10) % 10;
        d[10] = (d.Take(10).Sum()) % 10;
        return string.Concat(d);
    }

    /// <summary>A 10-digit tax number with a valid check digit.</summary>
    public static string Vkn()
    {
        var d = new int[10];
        for (int i = 0; i < 9; i++) d[i] = (int)Sayi(0, 9);
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            int t = (d[i] + 9 - i) % 10;
            int v = t == 0 ? 0 : (t * (int)Math.Pow(2, 9 - i)) % 9;
            if (t != 0 && v == 0) v = 9;
            toplam += v;
        }
        d[9] = (10 - toplam % 10) % 10;
        return string.Concat(d);
    }

    /// <summary>A TR IBAN (26 characters) with valid mod-97 check digits.</summary>
    public static string Iban()
    {
        var bban = Sec(new[] { "00010", "00012", "00015", "00046", "00062", "00064", "00067", "00111" }) + "0"
                   + string.Concat(Enumerable.Range(0, 16).Select(_ => Sayi(0, 9).ToString(CultureInfo.InvariantCulture)));
        // Check digits: 98 − (BBAN + "TR00" as digits) mod 97; T = 29, R = 27.
        var sayisal = bban + "292700";
        int kalan = 0;
        foreach (var c in sayisal) kalan = (kalan * 10 + (c - '0')) % 97;
        return "TR" + (98 - kalan).ToString("00", CultureInfo.InvariantCulture) + bban;
    }
}

/// <summary>One decision test's outcome.</summary>
public sealed record TestSonucu(string Ad, bool Gecti, string Mesaj);

/// <summary>Runs a sector's decision tests (<see cref="Davranis.Test"/>) on a fresh demo database.</summary>
public static class KararTestleri
{
    public static List<TestSonucu> Calistir(Davranis davranis, Sema sema)
    {
        var klasor = Path.Combine(Path.GetTempPath(), "cy-test-" + Guid.NewGuid().ToString("N"));
        var sonuclar = new List<TestSonucu>();
        try
        {
            using (var app = new Uygulama(davranis, sema, klasor, testKipi: true))
            {
                var yonetici = app.KullaniciOlustur("Test Yönetici", "yonetici@test.local", Guid.NewGuid().ToString("N"), "yonetici", null, null);
                app.Kimlik.OturumAc(app.Bul("sistem_kullanici", yonetici)!);
                app.DemoYukle();
                foreach (var (ad, test) in davranis.Testler)
                {
                    try { test(app); sonuclar.Add(new TestSonucu(ad, true, "")); }
                    catch (Exception e) { sonuclar.Add(new TestSonucu(ad, false, e.Message)); }
                }
            }
        }
        finally
        {
            try { Directory.Delete(klasor, true); } catch (IOException) { }
        }
        return sonuclar;
    }
}
