// Stand-in for the CY platform (CY.Veri): the application object a sector's code receives.
using System.Security.Cryptography;
using System.Text.Json;

namespace CY.Veri;

/// <summary>
/// A sector's behaviours and schema on one SQLite database (<c>veri.db</c> in the data folder):
/// the save pipeline, queries, settings, users and the signed-in identity.
/// </summary>
public sealed class Uygulama : IDisposable
{
    public Davranis Davranis { get; }
    public Sema Tanim { get; }
    public Veritabani Db { get; }
    public Kimlik Kimlik { get; }
    public Motor Motor { get; }
    public Yollar Yollar { get; }
    public bool TestKipi { get; }

    /// <summary>Raised by <see cref="Bildir"/>: (kind, message); kinds are basari, bilgi, uyari, hata.</summary>
    public event Action<string, string>? Bildirim;

    public Uygulama(Davranis davranis, Sema sema, string kok, bool testKipi = false)
    {
        Davranis = davranis;
        Tanim = sema;
        TestKipi = testKipi;
        Directory.CreateDirectory(kok);
        Yollar = new Yollar(kok);
        Db = new Veritabani(Path.Combine(kok, "veri.db"));
        Kimlik = new Kimlik(this);
        Motor = new Motor(this);
        SemaKur();
        foreach (var b in davranis.Baslangiclar) b(this);
    }

    public void Dispose() => Db.Dispose();

    /// <summary>Creates missing tables and columns; platform tables first.</summary>
    void SemaKur()
    {
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `sistem_kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `ad_soyad` TEXT, " +
                 "`eposta` TEXT UNIQUE, `sifre` TEXT, `rol` TEXT, `telefon` TEXT, `olusturma` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `denetim` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `zaman` TEXT, " +
                 "`kullanici_id` INTEGER, `varlik` TEXT, `kayit_id` INTEGER, `islem` TEXT)");
        foreach (var (ad, t) in Tanim.Tablolar)
        {
            Db.Sorgu($"CREATE TABLE IF NOT EXISTS `{ad}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT)");
            var var = Db.Satirlar($"PRAGMA table_info(`{ad}`)").Select(r => r.Metin("name")).ToHashSet();
            foreach (var (alan, a) in t.Kolonlar.Where(k => !var.Contains(k.Key)))
            {
                var varsayilan = a.Varsayilan is { ValueKind: JsonValueKind.Number } v ? $" NOT NULL DEFAULT {v.GetRawText()}" : "";
                Db.Sorgu($"ALTER TABLE `{ad}` ADD COLUMN `{alan}` {a.SqlTipi}{varsayilan}");
            }
        }
    }

    // ── Kayıt ────────────────────────────────────────────────────────────────

    public Kayit? Bul(string varlik, long id) => Db.Satir($"SELECT * FROM `{varlik}` WHERE `id` = ?", id);

    public List<Kayit> Listele(string varlik, Kosul? kosul, string? sira = null, int limit = 0)
    {
        var (w, p) = (kosul ?? new Kosul()).Sql();
        return Db.Satirlar($"SELECT * FROM `{varlik}` WHERE {w}" + (string.IsNullOrWhiteSpace(sira) ? "" : " ORDER BY " + sira)
                           + (limit > 0 ? " LIMIT " + limit : ""), p);
    }

    public long Say(string varlik, Kosul? kosul)
    {
        var (w, p) = (kosul ?? new Kosul()).Sql();
        return Db.DegerTam($"SELECT COUNT(*) FROM `{varlik}` WHERE {w}", p);
    }

    public decimal Topla(string varlik, string alan, Kosul? kosul)
    {
        var (w, p) = (kosul ?? new Kosul()).Sql();
        return Db.DegerOndalik($"SELECT COALESCE(SUM(`{alan}`), 0) FROM `{varlik}` WHERE {w}", p);
    }

    /// <summary>Child rows of a record (the schema's <c>alt</c> table), in id order.</summary>
    public List<Kayit> Kalemler(string varlik, long ustId) => Tanim.Tablo(varlik).Alt is { } alt
        ? Db.Satirlar($"SELECT * FROM `{alt.Tablo}` WHERE `{alt.Anahtar}` = ? ORDER BY `id`", ustId)
        : new List<Kayit>();

    /// <summary>
    /// Saves in one transaction: merge with the stored row, KaydetOnce hooks, required fields (of the child rows too), the row
    /// (numbered on insert), child rows when <paramref name="kalemler"/> is given, formulas, KaydetSonra
    /// hooks, audit row and notice. Returns the id.
    /// </summary>
    public long Kaydet(string varlik, Kayit veri, long? id = null, List<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        var t = Tanim.Tablo(varlik);
        secenek ??= new KaydetSecenek();
        var yeniId = Db.Islem(() =>
        {
            Kayit? eski = null;
            if (id is > 0) eski = Bul(varlik, id.Value) ?? throw new Hata($"{t.Tekil} kaydı bulunamadı (#{id}).");
            var k = (eski?.Kopya() ?? new Kayit()).Birlestir(veri);
            foreach (var h in Davranis.KaydetOnceler.GetValueOrDefault(varlik) ?? new()) k = h(k, eski, this, kalemler);

            var hatalar = t.Alanlar.Where(a => a.Value.Zorunlu && k[a.Key].Bos())
                .ToDictionary(a => a.Key, a => $"{a.Value.Etiket} zorunludur.");
            // Child rows: the key is filled below; each other required field is named with its row.
            if (kalemler != null && t.Alt is { } ust)
                foreach (var (kalem, i) in kalemler.Select((x, i) => (x, i + 1)))
                    foreach (var (ad, a) in Tanim.Tablo(ust.Tablo).Alanlar.Where(a => a.Value.Zorunlu && a.Key != ust.Anahtar && kalem[a.Key].Bos()))
                        hatalar[$"{ust.Tablo}.{i}.{ad}"] = $"{i}. satır: {a.Etiket} zorunludur.";
            if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);

            var kolonlar = t.Kolonlar.Select(a => a.Key).Where(k.ContainsKey).ToList();
            var degerler = kolonlar.Select(a => SqlDegeri(t.Alanlar[a], k[a])).ToList();
            long yeni;
            if (eski == null)
            {
                Db.Sorgu(kolonlar.Count == 0 ? $"INSERT INTO `{varlik}` DEFAULT VALUES"
                    : $"INSERT INTO `{varlik}` ({string.Join(", ", kolonlar.Select(a => $"`{a}`"))}) VALUES ({string.Join(", ", kolonlar.Select(_ => "?"))})",
                    degerler.ToArray());
                yeni = Db.SonId();
                if (t.Numara is { } n && k[n.Alan].Bos())
                {
                    k[n.Alan] = n.Onek + yeni.ToString("D6");
                    Db.Sorgu($"UPDATE `{varlik}` SET `{n.Alan}` = ? WHERE `id` = ?", k[n.Alan], yeni);
                }
            }
            else
            {
                yeni = eski.Id;
                if (kolonlar.Count > 0)
                    Db.Sorgu($"UPDATE `{varlik}` SET {string.Join(", ", kolonlar.Select(a => $"`{a}` = ?"))} WHERE `id` = ?",
                        degerler.Append(yeni).ToArray());
            }
            k["id"] = yeni;

            if (kalemler != null && t.Alt is { } alt)
            {
                var at = Tanim.Tablo(alt.Tablo);
                Db.Sorgu($"DELETE FROM `{alt.Tablo}` WHERE `{alt.Anahtar}` = ?", yeni);
                foreach (var kalem in kalemler)
                {
                    var ka = at.Kolonlar.Select(a => a.Key).Where(a => a != alt.Anahtar && kalem.ContainsKey(a)).ToList();
                    Db.Sorgu($"INSERT INTO `{alt.Tablo}` (`{alt.Anahtar}`{string.Concat(ka.Select(a => $", `{a}`"))}) VALUES (?{string.Concat(ka.Select(_ => ", ?"))})",
                        ka.Select(a => SqlDegeri(at.Alanlar[a], kalem[a])).Prepend(yeni).ToArray());
                }
            }

            var formuller = t.Alanlar.Where(a => a.Value.Formul != null).ToList();
            if (formuller.Count > 0)
                Db.Sorgu($"UPDATE `{varlik}` SET {string.Join(", ", formuller.Select(a => $"`{a.Key}` = ({a.Value.Formul})"))} WHERE `id` = ?", yeni);

            foreach (var h in Davranis.KaydetSonralar.GetValueOrDefault(varlik) ?? new()) h(k, eski, this, kalemler);
            if (secenek.Denetim) Denetle(varlik, yeni, eski == null ? "ekleme" : "guncelleme");
            return yeni;
        });
        if (!secenek.Sessiz) Bildir("basari", $"{t.Tekil} kaydedildi.");
        return yeniId;
    }

    /// <summary>An empty value of a non-text field is stored as NULL (never 0 or "").</summary>
    static object? SqlDegeri(Alan a, object? v) => v is string s && s.Trim().Length == 0 && a.SqlTipi != "TEXT" ? null : v;

    /// <summary>Deletes a record and its child rows; a SilOnce hook that throws blocks it.</summary>
    public void Sil(string varlik, long id)
    {
        var t = Tanim.Tablo(varlik);
        Db.Islem(() =>
        {
            var k = Bul(varlik, id) ?? throw new Hata($"{t.Tekil} kaydı bulunamadı (#{id}).");
            foreach (var h in Davranis.SilOnceler.GetValueOrDefault(varlik) ?? new()) h(k, this);
            if (t.Alt is { } alt) Db.Sorgu($"DELETE FROM `{alt.Tablo}` WHERE `{alt.Anahtar}` = ?", id);
            Db.Sorgu($"DELETE FROM `{varlik}` WHERE `id` = ?", id);
            foreach (var h in Davranis.SilSonralar.GetValueOrDefault(varlik) ?? new()) h(k, this);
            Denetle(varlik, id, "silme");
        });
        Bildir("basari", $"{t.Tekil} silindi.");
    }

    void Denetle(string varlik, long id, string islem) =>
        Db.Sorgu("INSERT INTO `denetim` (`zaman`, `kullanici_id`, `varlik`, `kayit_id`, `islem`) VALUES (?, ?, ?, ?, ?)",
            Tr.Simdi(), Kimlik.KullaniciId, varlik, id, islem);

    /// <summary>Runs the sector's demo loaders.</summary>
    public void DemoYukle()
    {
        foreach (var d in Davranis.Demolar) d(this);
    }

    // ── Ayarlar ──────────────────────────────────────────────────────────────

    public string? Ayar(string anahtar, string? varsayilan = null) =>
        Db.Deger("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) is { } v ? Cevir.Metin(v) : varsayilan;

    public void AyarYaz(string anahtar, string deger) =>
        Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);

    /// <summary>A sector setting: the stored value, else the caller's default, else the schema's.</summary>
    public object? SektorAyar(string anahtar, object? varsayilan)
    {
        if (Ayar(anahtar) is { } s && s.Trim().Length > 0) return s;
        if (varsayilan != null) return varsayilan;
        return Tanim.Ayarlar.TryGetValue(anahtar, out var a) && a.Varsayilan is { } j
            ? (j.ValueKind == JsonValueKind.Number ? j.GetDecimal() : j.ToString()) : null;
    }

    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => Cevir.Ondalik(SektorAyar(anahtar, varsayilan));

    // ── Kullanıcılar ─────────────────────────────────────────────────────────

    /// <summary>Adds a user with a salted PBKDF2 password hash; <paramref name="ek"/> is not used.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol, string? telefon, object? ek = null)
    {
        if (Cevir.Bos(adSoyad) || Cevir.Bos(eposta) || string.IsNullOrEmpty(sifre)) throw new Hata("Ad, e-posta ve parola gerekli.");
        if (Db.DegerTam("SELECT COUNT(*) FROM `sistem_kullanici` WHERE `eposta` = ?", eposta.Trim()) > 0)
            throw new Hata("Bu e-posta ile bir kullanıcı zaten var.");
        Db.Sorgu("INSERT INTO `sistem_kullanici` (`ad_soyad`, `eposta`, `sifre`, `rol`, `telefon`, `olusturma`) VALUES (?, ?, ?, ?, ?, ?)",
            adSoyad.Trim(), eposta.Trim(), SifreOzeti(sifre), rol, telefon, Tr.Simdi());
        return Db.SonId();
    }

    static string SifreOzeti(string sifre, byte[]? tuz = null)
    {
        tuz ??= RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, 100_000, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2$100000${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    /// <summary>The user with this e-mail and password, or null.</summary>
    public Kayit? SifreDogrula(string eposta, string sifre)
    {
        var k = Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `eposta` = ?", eposta.Trim());
        var p = k?.Metin("sifre").Split('$');
        if (k == null || p is not { Length: 4 }) return null;
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, Convert.FromBase64String(p[2]), int.Parse(p[1]), HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(ozet, Convert.FromBase64String(p[3])) ? k : null;
    }

    public string KullaniciAdi(long? kullaniciId) => kullaniciId is > 0
        ? Cevir.Metin(Db.Deger("SELECT `ad_soyad` FROM `sistem_kullanici` WHERE `id` = ?", kullaniciId)) : string.Empty;

    // ── Gösterim ─────────────────────────────────────────────────────────────

    public VarlikTanim Varlik(string ad) => Tanim.Tablo(ad);

    /// <summary>The name of a record: its schema <c>gorunum</c> field, else "#id".</summary>
    public string GorunumAdi(string varlik, long id)
    {
        var alan = varlik == "sistem_kullanici" ? "ad_soyad" : Tanim.Tablo(varlik).Gorunum;
        var ad = alan == null ? null : Cevir.MetinVeyaNull(Db.Deger($"SELECT `{alan}` FROM `{varlik}` WHERE `id` = ?", id));
        return ad ?? "#" + id;
    }

    /// <summary>A value as the user reads it: option labels, record names, Evet/Hayır, Turkish dates.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        if (deger.Bos()) return string.Empty;
        if (!Tanim.Tablo(varlik).Alanlar.TryGetValue(alan, out var a)) return Cevir.Metin(deger);
        return a.Tip switch
        {
            "secim" => a.Secenekler.GetValueOrDefault(Cevir.Metin(deger)) ?? Cevir.Metin(deger),
            "coklu" => string.Join(", ", Cevir.Metin(deger).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(x => a.Secenekler.GetValueOrDefault(x) ?? x)),
            "ref" when a.Ref != null => GorunumAdi(a.Ref, Cevir.Tam(deger)),
            "bayrak" => Cevir.Tam(deger) != 0 ? "Evet" : "Hayır",
            "tarih" => Tr.TarihBicim(deger),
            "zaman" => Tr.TarihSaatBicim(deger),
            "para" => Tr.ParaBicim(deger),
            "ondalik" => Tr.SayiKisa(deger, 2),
            _ => Cevir.Metin(deger),
        };
    }

    public void Bildir(string tur, string mesaj) => Bildirim?.Invoke(tur, mesaj);

    /// <summary>Fails a decision test: the exception is not a <see cref="Hata"/>.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new InvalidOperationException(mesaj);
    }
}

/// <summary>The signed-in user and the role matrix.</summary>
public sealed class Kimlik
{
    readonly Uygulama app;
    internal Kimlik(Uygulama app) => this.app = app;

    /// <summary>The signed-in <c>sistem_kullanici</c> row.</summary>
    public Kayit? Kullanici { get; private set; }
    public long? KullaniciId => Kullanici?.Id;
    public string KullaniciAdSoyad => Kullanici?.Metin("ad_soyad") ?? string.Empty;
    public string? Rol => Kullanici?.MetinVeyaNull("rol");
    public bool Yonetici => Rol == "yonetici";

    public void OturumAc(Kayit kullanici) => Kullanici = kullanici;
    public void OturumKapat() => Kullanici = null;

    /// <summary>May the user read ("oku") or write ("yaz") this table? The administrator may do everything.</summary>
    public bool Izin(string varlik, string islem)
    {
        if (Yonetici) return true;
        if (Rol == null || !app.Tanim.Roller.TryGetValue(Rol, out var m) || !m.TryGetValue(varlik, out var hak)) return false;
        return hak == "yaz" || (islem == "oku" && hak == "oku");
    }
}

/// <summary>Access rules: the role matrix and the list condition a sector registers per table.</summary>
public sealed class Motor
{
    readonly Uygulama app;
    internal Motor(Uygulama app) => this.app = app;

    /// <summary>No rows when the user may not read the table, else the sector's list condition.</summary>
    public Kosul? ErisimKosulu(string varlik) =>
        app.Kimlik.Izin(varlik, "oku") ? ListeKosulu(varlik) : new Kosul { ["id"] = Array.Empty<long>() };

    /// <summary>The sector's list condition alone (the record drop-downs of a form).</summary>
    public Kosul? ListeKosulu(string varlik) => app.Davranis.ListeKosullari.TryGetValue(varlik, out var f) ? f(app) : null;

    /// <summary>Read permission on the table and the row inside its list condition.</summary>
    public bool ErisimVar(string varlik, long id) =>
        app.Kimlik.Izin(varlik, "oku") && app.Say(varlik, new Kosul { ["id"] = id } + ErisimKosulu(varlik)) > 0;
}

public sealed class Yollar
{
    internal Yollar(string kok) => Kok = kok;
    /// <summary>The data folder.</summary>
    public string Kok { get; }
}
