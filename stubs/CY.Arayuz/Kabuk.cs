// Stand-in for the CY platform (CY.Arayuz): the shell that starts a sector and shows its screens.
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    public static int Calistir(ArayuzSektoru sektor, string[] args) => throw new NotImplementedException();
}

public static class Gezgin
{
    public static long? YeniKayit(string varlik, object? varsayilanlar) => throw new NotImplementedException();
    public static void Sayfa(string ad, object? parametreler = null) => throw new NotImplementedException();
    public static void Ac(string varlik, long id) => throw new NotImplementedException();
    public static bool Duzenle(string varlik, long id) => throw new NotImplementedException();
    public static void Yazdir(string varlik, long id, string belge) => throw new NotImplementedException();
}

public static class KayitIslemleri
{
    public static bool Dene(Uygulama app, Action islem) => throw new NotImplementedException();
    public static void Duyur(string varlik, long? id = null) => throw new NotImplementedException();
}
