// Stand-in for the CY platform (CY.Arayuz): the WPF toolkit the sector's screens are built from.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public enum AlanGenisligi { Yarim, Tam }

public sealed record SecimOgesi(string Deger, string Etiket);

public sealed record TabloSutunu(string Baslik, bool Sagdan = false, string Genis = "*", double MinGenislik = 0, bool Sar = false)
{
    public static implicit operator TabloSutunu(string baslik) => new(baslik);
}

public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null) { Icerik = icerik; Baslik = baslik; }
    public UIElement Icerik { get; }
    public string? Baslik { get; }
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}

public class SecimAlani : StackPanel
{
    public string? SeciliDeger => throw new NotImplementedException();
    public event EventHandler? Degisti;
    protected void DegistiBildir() => Degisti?.Invoke(this, EventArgs.Empty);
}

public sealed class SayiAlani : SecimAlani
{
    public decimal? Deger => throw new NotImplementedException();
}

public sealed class MetinAlani : StackPanel
{
    public string? Deger => throw new NotImplementedException();
}

public sealed class TarihAlani : StackPanel
{
    public DateTime? Deger => throw new NotImplementedException();
}

public static class RenkAraclari
{
    public static Color Coz(string renk) => throw new NotImplementedException();
}

public static class Ileti
{
    public static void Baglanti(string adres) => throw new NotImplementedException();
}

public static class DisaAktar
{
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar) => throw new NotImplementedException();
}

public static class Ui
{
    static Exception Yok => new NotImplementedException();
    public static StackPanel Dikey(double aralik, params UIElement[] ogeler) => throw Yok;
    public static StackPanel Yatay(double aralik, params UIElement[] ogeler) => throw Yok;
    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool italik = false) => throw Yok;
    public static TextBlock Kalin(string metin) => throw Yok;
    public static UIElement Ipucu(string metin) => throw Yok;
    public static UIElement UstBaslik(string metin) => throw Yok;
    public static UIElement IkiSatir(string ust, string alt) => throw Yok;
    public static Border Rozet(string metin, string renk, bool dolu = false) => throw Yok;
    public static UIElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger) => throw Yok;
    public static Border Uyari(string metin, string variant = "uyari") => throw Yok;
    public static Button Buton(string metin, string? sinif = null, string? simge = null, Action? basinca = null, string? ipucu = null) => throw Yok;
    public static Button Baglanti(string metin, Action tiklaninca) => throw Yok;
    public static UIElement Kart(UIElement icerik, string? baslik = null, UIElement? sag = null) => throw Yok;
    public static UIElement Bolum(string baslik, UIElement icerik) => throw Yok;
    public static UIElement Bos(string metin, string simge, UIElement? eylem = null) => throw Yok;
    public static UIElement Istatistik(string baslik, string deger, string simge, string renk, string? alt = null, Action? tiklaninca = null) => throw Yok;
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun = 3, double aralik = 12, double minGenislik = 0) => throw Yok;
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 3) => throw Yok;
    public static UIElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, Func<int, string?>? satirRengi = null, Action<int>? onAcilis = null, string? bosMetni = null, bool sikisik = false, string? baslik = null, bool cizgili = false) => throw Yok;
    public static UIElement GenisTablo(UIElement tablo, double minGenislik) => throw Yok;
    public static UIElement TanimListesi(params (string Etiket, object Deger)[] ogeler) => throw Yok;
    public static UIElement TanimListesi(IEnumerable<KeyValuePair<string, object>> ogeler, int sutun) => throw Yok;
    public static UIElement CubukGrafik(IEnumerable<(string Etiket, double Deger)> seri, string bicim = "sayi", double yukseklik = 160, string? renk = null) => throw Yok;
    public static FrameworkElement Segment(params (string Etiket, bool Secili, Action Tikla)[] sekmeler) => throw Yok;
    public static UIElement YatayKaydirici(UIElement icerik) => throw Yok;
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? bosMetin = null) => throw Yok;
    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null, bool cokSatir = false, string? ornek = null) => throw Yok;
    public static TarihAlani Tarih(string? etiket, DateTime? deger) => throw Yok;
    public static SayiAlani Sayi(string etiket, decimal? deger, int basamak, string? birim, bool zorunlu, string? ipucu, string? ornek, decimal? min, decimal? max) => throw Yok;
    public static UIElement Form<T>(params (T Alan, AlanGenisligi Genislik)[] alanlar) where T : UIElement => throw Yok;
}
