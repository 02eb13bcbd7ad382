/*
 * Shared helpers for the clinic records: rounding and text parsing, expert scoping filters,
 * AES-GCM field encryption with a key file or a stored fallback key, body-mass and weight-trend
 * updates, questionnaire scoring, consent checks, package status and balance, appointment fees and
 * conflict checks, and tax breakdown of payments. The *Once methods are pre-save hooks that
 * complete and validate a record and throw Hata on rule breaks. The *Sonra and *Yenile methods
 * recompute stored totals after saves. Encrypted fields follow a cycle: SifreliPaketle encrypts
 * and marks them, SifreliAc decrypts, and SifreliForm loads plaintext back only for the author.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CY.Belge;
using CY.Veri;

namespace DanisanDefteri;

public static partial class ClinicHelpers
{
    /// <summary>
    /// All stored numbers and timestamps are formatted culture-independently, so decimals always
    /// use a dot.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Shown in place of a filled encrypted field. SifreliPaketle reads it back as "unchanged",
    /// never as content.
    /// </summary>
    public const string SifreliIsaret = "[şifreli]";

    // ── Genel ───────────────────────────────────────────────────────────────
    public static decimal Yuvarla(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Midpoints round away from zero, so 2.5 gives 3 and 0.25 at one decimal gives 0.3, unlike the
    /// default banker's rounding.
    /// </summary>
    public static double Yuvarla(double x, int basamak = 0) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Tarih/zaman metninin gün kısmı (yyyy-MM-dd).</summary>
    public static string Gun(string? s) => string.IsNullOrEmpty(s) ? string.Empty : (s.Length < 10 ? s : s[..10]);
    /// <summary>
    /// Keeps the first ten characters, the date part of a "yyyy-MM-dd HH:mm:ss" value.
    /// </summary>
    public static string Gun(object? s) => Gun(Cevir.Metin(s));

    /// <summary>Veritabanı değerinin kırpılmış metni; boş/DBNull ise string.Empty.</summary>
    public static string Metin(object? x) => x is null or DBNull ? string.Empty : Cevir.Metin(x).Trim();

    /// <summary>
    /// Returns 0 when nobody is logged in. Callers store null for 0.
    /// </summary>
    public static long KullaniciId(Uygulama app) => app.Kimlik.KullaniciId ?? 0L;

    /// <summary>Danışan klinik kaydını okuyup yazabilir mi (yönetici ya da uzman).</summary>
    public static bool Klinik(Uygulama app) => app.Kimlik.Yonetici || app.Kimlik.Rol == "uzman";

    /// <summary>Oturumdaki kullanıcının uzman profilinin kimliği; verilmezse oturum kullanıcısı (yoksa 0).</summary>
    public static long UzmanId(Uygulama app, long? kullaniciId = null)
    {
        // Without a positive user id no query runs and 0 is returned. If a user has several
        // profiles, the lowest id is used.
        var k = kullaniciId ?? KullaniciId(app);
        return k <= 0 ? 0L : app.Db.DegerTam(
            "SELECT `id` FROM `uzman` WHERE `kullanici_id` = ? ORDER BY `id` LIMIT 1", k);
    }

    /// <summary>Veritabanı/iş kuralı hatasının kullanıcıya gösterilecek metni.</summary>
    public static string HataMetni(Exception e) =>
        e is DogrulamaHatasi dg && dg.Hatalar.Count > 0
            ? string.Join(" ", dg.Hatalar.Values.Distinct())
            : e.Message;

    /// <summary>Çoktan seçmeli alanı (`a,b` ya da `["a","b"]`) demet olarak çözer.</summary>
    public static List<string> Coklu(object? v)
    {
        // Lists already in object form are taken as they are, with empty entries dropped.
        if (v is IEnumerable<object> seq && v is not string)
            return seq.Select(x => Cevir.Metin(x)).Where(x => x.Length > 0).ToList();
        var s = Metin(v);
        if (s.Length == 0) return new List<string>();
        // A value starting with '[' is read as a JSON array, and non-string elements keep their
        // JSON text. Invalid JSON falls through to the comma split.
        if (s[0] == '[')
        {
            try
            {
                var d = JsonSerializer.Deserialize<List<JsonElement>>(s);
                if (d != null)
                    return d.Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? string.Empty : e.ToString())
                        .Where(x => x.Length > 0).ToList();
            }
            catch (JsonException) { /* düz metin sayılır */ }
        }
        // Example: "gluten, laktoz," gives ["gluten", "laktoz"].
        return s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }

    /// <summary>Tam yaş; doğum tarihi yoksa ya da tanınmıyorsa null.</summary>
    public static int? Yas(object? dogum)
    {
        // Only the date part of the stored value is parsed. An unparseable date gives null.
        var ds = Metin(dogum);
        if (ds.Length == 0) return null;
        var d = Cevir.Tarih(Gun(ds));
        if (d == null) return null;
        var b = Saat.Bugun;
        var yas = b.Year - d.Value.Year;
        // One year is subtracted while this year's birthday has not yet arrived.
        if (b.Month < d.Value.Month || (b.Month == d.Value.Month && b.Day < d.Value.Day)) yas--;
        return yas;
    }

    /// <summary>Tarih farkı (b−a) tam gün.</summary>
    public static int GunFarki(object a, object b) => Tr.GunFarki(Gun(a), Gun(b));

    /// <summary>Telefonu WhatsApp/Telegram bağlantılarına uygun uluslararası biçime çevirir (0532… → 90532…).</summary>
    public static string TelNormal(object? tel)
    {
        // All non-digits are removed first. A leading 0 is replaced by 90, and a bare 10-digit
        // number gets 90 in front.
        var t = Regex.Replace(Metin(tel), @"\D+", string.Empty);
        if (t.Length == 0) return string.Empty;
        if (t.StartsWith('0')) t = "90" + t[1..];
        else if (t.Length == 10) t = "90" + t;
        // Other lengths, such as numbers already starting with 90, are returned as they are.
        return t;
    }

    /// <summary>Ölçü metni; "1 adet" gibi biçimlerde tek parça olarak gösterilir.</summary>
    public static string OlcuMetni(decimal miktar, string olcu)
    {
        var o = Metin(olcu);
        // Example: miktar 2 with "1 ince dilim" gives "2 ince dilim". With "dilim" it gives "2 ×
        // dilim", and with an empty measure "2 ölçü".
        var m = Regex.Match(o, @"^1\s+(.+)$");
        return m.Success ? $"{Tr.SayiKisa(miktar, 4)} {m.Groups[1].Value}"
            : Tr.SayiKisa(miktar, 4) + (o.Length > 0 ? $" × {o}" : " ölçü");
    }

    /// <summary>Sapma/fark metni; pozitif değerlere "+" konur.</summary>
    public static string Isaretli(decimal x, int basamak = 1) => (x > 0 ? "+" : string.Empty) + Tr.SayiBicim(x, basamak);
    /// <summary>
    /// The double form converts to decimal first, so both forms format the same way. Zero gets no
    /// sign.
    /// </summary>
    public static string Isaretli(double x, int basamak = 1) => Isaretli(Cevir.DoubleOndalik(x), basamak);

    /// <summary>Tarihin Türkçe gün adı.</summary>
    public static string GunAdi(string? tarih)
    {
        // An unparseable date gives an empty string.
        var d = Cevir.Tarih(tarih);
        return d == null ? string.Empty : Tr.GunAdi(Tr.IsoGun(d.Value));
    }

    /// <summary>Sapma değerinin renk grubu (gri/yesil/sari/kirmizi).</summary>
    public static string SapmaRengi(double? s)
    {
        if (s == null) return "gri";
        var mutlak = Math.Abs(s.Value);
        // Uses the absolute value. Example: −15 and +15 are both "sari", and anything beyond 20
        // either way is "kirmizi".
        return mutlak <= 10 ? "yesil" : mutlak <= 20 ? "sari" : "kirmizi";
    }

    /// <summary>Zaman damgası (sqlite DATETIME biçimi).</summary>
    public static string Zaman(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>
    /// Title and name are joined by a space and trimmed, so a missing title leaves no leading
    /// space.
    /// </summary>
    public static string UzmanAdi(Kayit? u) => u == null ? string.Empty : (u.Metin("unvan") + " " + u.Metin("ad_soyad")).Trim();

    /// <summary>Uzman rolündeki kullanıcı için danışan listesini kendi danışanlarıyla sınırlar.</summary>
    public static Kosul? KosulDanisan(Uygulama app)
    {
        // Only users with the uzman role are limited. For everyone else the list is unfiltered.
        if (app.Kimlik.Rol != "uzman") return null;
        var u = UzmanId(app);
        var kosul = new Kosul();
        kosul.Add($"(`sorumlu_uzman_id` = {u} OR `ikinci_uzman_id` = {u})");
        // The expert sees clients where they are either the responsible or the secondary expert.
        return kosul;
    }

    /// <summary>Klinik kayıt listeleri için uzman kapsamı: uzman yalnız kendi danışanlarını ve gerçekten
    /// paylaşılmış dosyaları görür. Uzman olmayan kullanıcı için null.</summary>
    public static Kosul? KosulKlinik(Uygulama app, bool paylasim = true, string ek = "")
    {
        // For other roles null means no restriction on clinical lists.
        if (app.Kimlik.Rol != "uzman") return null;
        var u = UzmanId(app);
        // A secondary expert sees a client's records only when the sharing flag is on. With
        // paylasim false only the responsible expert counts.
        var d = paylasim
            ? $"`sorumlu_uzman_id` = {u} OR (`ikinci_uzman_id` = {u} AND `uzmanlar_arasi_paylasim` = 1)"
            : $"`sorumlu_uzman_id` = {u}";
        var kosul = new Kosul();
        // A row is visible if the expert wrote it or the client falls in scope. ek is placed
        // inside the parentheses as an extra OR branch.
        kosul.Add($"(`uzman_id` = {u} OR `danisan_id` IN (SELECT `id` FROM `danisan` WHERE {d}){ek})");
        return kosul;
    }

    // ── Şifreli veri ────────────────────────────────────────────────────────
    // Anahtar dosyası bulunmalı; olmadan şifreli alanlar açılamaz.

    static readonly Dictionary<string, byte[]> AnahtarOnbellek = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Veri klasöründe <c>sifre-anahtari.key</c>; yoksa üretir. Bu dosya olmadan şifreli alanlar açılamaz.</summary>
    public static byte[] Anahtar(Uygulama app)
    {
        // The key file is used only outside test mode and only when the data folder exists.
        // Otherwise the setting-based key below is used.
        if (!app.TestKipi && Directory.Exists(app.Yollar.Kok))
        {
            var yol = Path.Combine(app.Yollar.Kok, "sifre-anahtari.key");
            // The lock makes reading, caching and creating the file happen one thread at a time,
            // so two threads cannot write different keys.
            lock (AnahtarOnbellek)
            {
                // Cached per path, so the file is read once per process.
                if (AnahtarOnbellek.TryGetValue(yol, out var gecerli)) return gecerli;
                if (File.Exists(yol))
                {
                    // Blank lines and '#' comment lines are ignored, and the last remaining line
                    // is taken as the Base64 key.
                    var satirlar = File.ReadAllLines(yol).Select(s => s.Trim()).Where(s => s.Length > 0 && !s.StartsWith('#'));
                    byte[]? okunan = null;
                    try { okunan = satirlar.LastOrDefault() is { } s0 ? Convert.FromBase64String(s0) : null; }
                    catch (FormatException) { okunan = null; }
                    // Exactly 32 bytes are required, matching AES-256. A malformed file throws
                    // instead of being replaced, because a new key would leave existing encrypted
                    // data unreadable.
                    if (okunan is { Length: 32 }) return AnahtarOnbellek[yol] = okunan;
                    throw new Hata("Şifreleme anahtarı dosyası bozuk: sifre-anahtari.key. Yedeğinizden geri yükleyin.");
                }
                // Only reached when no file exists. The comment lines written alongside the key
                // are skipped again on reading.
                var yeni = RandomNumberGenerator.GetBytes(32);
                var metin = "# DanışanDefteri şifreleme anahtarı. SİLMEYİN ve veritabanından AYRI, güvenli bir yere yedekleyin:\n" +
                    "# bu dosya olmadan seans notları ve şifreli anamnez alanları okunamaz.\n" +
                    Convert.ToBase64String(yeni) + "\n";
                // On IO or access errors the new key is dropped, and the setting-based key below
                // is used.
                try { File.WriteAllText(yol, metin, new UTF8Encoding(false)); return AnahtarOnbellek[yol] = yeni; }
                catch (IOException) { /* salt-okunur medya; ayardaki geçici anahtara düş */ }
                catch (UnauthorizedAccessException) { }
            }
        }
        // Fallback key kept in the application setting dd_gecici_anahtar. It is created and stored
        // when the setting is missing or not 32 bytes.
        byte[]? g = null;
        try { g = Convert.FromBase64String(app.Ayar("dd_gecici_anahtar", null) ?? string.Empty); }
        catch (FormatException) { g = null; }
        if (g is not { Length: 32 })
        {
            g = RandomNumberGenerator.GetBytes(32);
            app.AyarYaz("dd_gecici_anahtar", Convert.ToBase64String(g));
        }
        return g;
    }

    /// <summary>
    /// Passed as associated data on both encrypt and decrypt, so a package only opens with the same
    /// bytes.
    /// </summary>
    static readonly byte[] EkVeri = Encoding.ASCII.GetBytes("dd1");

    /// <summary>
    /// Package layout: 12-byte nonce, 16-byte tag, then the ciphertext, in Base64 after the "dd1:"
    /// prefix. Example: 5 bytes of UTF-8 text give a 33-byte package.
    /// </summary>
    public static string? Sifrele(Uygulama app, string metin)
    {
        // Empty text is stored as null, so a package always carries at least one byte of
        // ciphertext.
        if (string.IsNullOrEmpty(metin)) return null;
        // A fresh random nonce for every call, so equal texts give different packages.
        var iv = RandomNumberGenerator.GetBytes(12);
        var veri = Encoding.UTF8.GetBytes(metin);
        var cipher = new byte[veri.Length];
        var etiket = new byte[16];
        using (var gcm = new AesGcm(Anahtar(app), 16)) gcm.Encrypt(iv, veri, cipher, etiket, EkVeri);
        var paket = new byte[28 + cipher.Length];
        iv.CopyTo(paket, 0); etiket.CopyTo(paket, 12); cipher.CopyTo(paket, 28);
        return "dd1:" + Convert.ToBase64String(paket);
    }

    /// <summary>"dd1:" ile başlayanı çözer (bozuk ya da farklı anahtarlı ise null).</summary>
    public static string? Coz(Uygulama app, object? blokDegeri)
    {
        // Values without the "dd1:" prefix, including plain text, return null.
        var c = blokDegeri is null or DBNull ? null : Cevir.Metin(blokDegeri);
        if (c == null || !c.StartsWith("dd1:", StringComparison.Ordinal)) return null;
        byte[] paket;
        try { paket = Convert.FromBase64String(c[4..]); } catch (FormatException) { return null; }
        // Anything shorter than 29 bytes (nonce, tag and at least one byte) cannot have come from
        // Sifrele.
        if (paket.Length < 29) return null;
        var veri = new byte[paket.Length - 28];
        try
        {
            using var gcm = new AesGcm(Anahtar(app), 16);
            // A wrong key, altered bytes or different associated data fail the tag check, and the
            // result is null instead of an exception.
            gcm.Decrypt(paket.AsSpan(0, 12), paket.AsSpan(28), paket.AsSpan(12, 16), veri, EkVeri);
        }
        catch (CryptographicException) { return null; }
        return Encoding.UTF8.GetString(veri);
    }

    /// <summary>Kayıt bu kullanıcı tarafından mı yazılmış.</summary>
    public static bool YazarMi(Uygulama app, Kayit? k)
    {
        // Anonymous users (id 0) are never authors. Authorship compares the record's yazar_id with
        // the session user id.
        var u = KullaniciId(app);
        return u > 0 && k != null && k.Tam("yazar_id") == u;
    }

    /// <summary>Form şifreli alanları düz metin olarak taşır; yeni değer yoksa mevcut şifreli veri olduğu gibi korunur.</summary>
    public static Kayit SifreliPaketle(Uygulama app, string v, Kayit k, Kayit? eski, bool yazar = true)
    {
        // Collects the new plaintext of each encrypted field and clears the column either way, so
        // plaintext is never stored.
        var d = new Dictionary<string, string>();
        foreach (var (ad, _) in Sifreli[v])
        {
            var m = Metin(k[ad]);
            // Empty values and the marker both mean "no new value".
            if (m.Length > 0 && m != SifreliIsaret) d[ad] = m;
            k[ad] = null;
        }
        // A non-author may save only when no encrypted field carries a new value.
        if (d.Count > 0 && !yazar) throw new Hata("Şifreli alanları yalnızca kaydı oluşturan uzman değiştirebilir.");
        // When any field is new, the JSON is built only from fields present in this form, so the
        // form has to carry every field's plaintext, as SifreliForm loads it for the author. With
        // no new values the stored package is kept.
        k["sifreli"] = d.Count > 0 ? Sifrele(app, JsonSerializer.Serialize(d, new JsonSerializerOptions
        { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) : eski?["sifreli"];
        // Columns are then refilled with the marker for each field that has content in the
        // package.
        return SifreliIsaretle(app, v, k);
    }

    /// <summary>Şifreli alanların yerine, doluysa yalnızca işaret koyar.</summary>
    public static Kayit SifreliIsaretle(Uygulama app, string v, Kayit k)
    {
        // Decrypts the package to learn which fields hold text. A package that cannot be read
        // leaves every field null.
        var d = SifreliAc(app, k);
        foreach (var (ad, _) in Sifreli[v])
            k[ad] = d.TryGetValue(ad, out var x) && !Cevir.Bos(x) ? SifreliIsaret : null;
        return k;
    }

    /// <summary>
    /// Returns the field-to-text map inside sifreli. Any decryption or JSON failure, or a
    /// non-object root, gives an empty map.
    /// </summary>
    public static Dictionary<string, string> SifreliAc(Uygulama app, Kayit k)
    {
        var j = Coz(app, k["sifreli"]);
        if (j == null) return new Dictionary<string, string>();
        try
        {
            using var doc = JsonDocument.Parse(j);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return new Dictionary<string, string>();
            return doc.RootElement.EnumerateObject().ToDictionary(
                p => p.Name, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? string.Empty : p.Value.ToString());
        }
        catch (JsonException) { return new Dictionary<string, string>(); }
    }

    /// <summary>Şifreli kayda erişimi not_erisim tablosuna yazar.</summary>
    public static void ErisimYaz(Uygulama app, string v, long kayitId, long? danisanId, string islem)
    {
        // The user is null for anonymous access. Empty or non-positive client ids are stored as
        // null.
        var kullanici = KullaniciId(app);
        var cihaz = Environment.MachineName;
        app.Kaydet("not_erisim", new Kayit
        {
            ["zaman"] = Tr.Simdi(),
            ["kullanici_id"] = kullanici > 0 ? kullanici : null,
            ["varlik"] = v,
            ["kayit_id"] = kayitId,
            ["danisan_id"] = danisanId is not > 0 ? null : danisanId,
            ["islem"] = islem,
            ["ip"] = (("yerel · " + cihaz).Length > 45 ? ("yerel · " + cihaz)[..45] : "yerel · " + cihaz),
        }, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
    }

    public static Kayit SifreliForm(Uygulama app, string v, Kayit k, long? id)
    {
        // New records and non-authors get the form without decrypted values.
        if (id is null or 0 || !YazarMi(app, k)) return k;
        // Locked or expired notes stay masked even for their author.
        if (v == "seans_notu" && (k.Bool("kilitli") || NotSuresiDoldu(k))) return k;
        var d = SifreliAc(app, k);
        // Only fields listed for this table are filled. Unknown keys in the package are ignored.
        foreach (var (a, y) in d)
            if (Sifreli[v].Any(x => x.Item1 == a)) k[a] = y;
        // Access is logged only when something was actually decrypted.
        if (d.Count > 0) ErisimYaz(app, v, id.Value, k.Tam("danisan_id"), "duzenleme");
        return k;
    }

    /// <summary>
    /// Field names and labels per table. SifreliPaketle, SifreliIsaretle and SifreliForm all go
    /// through these lists.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string, string)[]> Sifreli = new Dictionary<string, (string, string)[]>
    {
        ["seans_notu"] = new[]
        {
            ("icerik", "Not"), ("subjektif", "S — Subjektif"), ("objektif", "O — Objektif"),
            ("degerlendirme", "A — Değerlendirme"), ("plan", "P — Plan"), ("yapilan_mudahale", "Yapılan müdahale"),
        },
        ["anamnez"] = new[]
        {
            ("onceki_terapi_ilac", "Önceki terapi / psikiyatrik ilaç"), ("aile_oykusu", "Aile öyküsü"),
            ("psikososyal_durum", "Psikososyal durum ve risk notu"),
        },
        ["olcek_uygulama"] = new[] { ("uzman_yorumu", "Uzman yorumu") },
    };

    // ── Ölçüm ───────────────────────────────────────────────────────────────

    public static string? BkiSinifi(double? bki)
    {
        // Zero or null gives null. Example: 27.3 is fazla_kilolu, and exactly 25 is already
        // fazla_kilolu.
        if (bki is null or 0) return null;
        var b = bki.Value;
        return b < 18.5 ? "zayif" : b < 25 ? "normal" : b < 30 ? "fazla_kilolu" : b < 35 ? "obez_1" : b < 40 ? "obez_2" : "obez_3";
    }

    /// <summary>Danışanın boy girilmiş en son ölçümündeki boy (cm).</summary>
    public static double? SonBoy(Uygulama app, long danisanId, long haric = 0L)
    {
        // haric excludes the record being edited, so its own cleared height is not reused.
        var boy = app.Db.Deger(
            "SELECT `boy_cm` FROM `olcum` WHERE `danisan_id` = ? AND `boy_cm` IS NOT NULL AND `boy_cm` > 0 AND `id` <> ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1",
            danisanId, haric);
        return boy is null or DBNull ? null : Cevir.Double(boy);
    }

    public static Kayit OlcumOnce(Kayit o, Kayit? eski, Uygulama app)
    {
        // The consent check runs only when a measurement is created.
        if (eski == null) KlinikDenetle(app, o.Tam("danisan_id"), "Ölçüm kaydı");
        // An empty height is filled from the latest other measurement that has a height.
        if (Cevir.Bos(o["boy_cm"]))
        {
            var boy = SonBoy(app, o.Tam("danisan_id"), eski?.Id ?? 0L);
            o["boy_cm"] = boy.HasValue ? Cevir.DoubleOndalik(boy.Value) : null;
        }
        // Example: 70 kg at 165 cm gives 70 / 2.7225 = 25.71, stored as 25.7 (fazla_kilolu).
        // Missing weight or height gives null.
        double? bki = Cevir.Bos(o["kilo_kg"]) || Cevir.Bos(o["boy_cm"]) ? null
            : Yuvarla(Cevir.Double(o["kilo_kg"]) / Math.Pow(Cevir.Double(o["boy_cm"]) / 100, 2), 1);
        o["bki"] = bki.HasValue ? Cevir.DoubleOndalik(bki.Value) : null;
        o["bki_sinifi"] = BkiSinifi(bki);
        if (Cevir.Bos(o["uzman_id"]))
        {
            var d = app.Bul("danisan", o.Tam("danisan_id"));
            var u = UzmanId(app);
            // Falls back to the client's responsible expert when the session user has no expert
            // profile.
            o["uzman_id"] = u == 0 ? d?["sorumlu_uzman_id"] : u;
        }
        return o;
    }

    /// <summary>Ölçümlerin bir önceki ölçüme ve ilk ölçüme göre kilo farklarını yeniden hesaplar.</summary>
    public static void OlcumYenile(Uygulama app, long danisanId)
    {
        decimal? ilk = null, onceki = null;
        // Walks all of the client's measurements from oldest to newest and rewrites both
        // difference columns.
        foreach (var o in app.Db.Satirlar("SELECT `id`, `kilo_kg`, `onceki_fark_kg`, `toplam_degisim_kg` FROM `olcum` WHERE `danisan_id` = ? ORDER BY `tarih` ASC, `id` ASC", danisanId))
        {
            // Rows without weight are skipped, left as they are, and do not become the "previous"
            // value.
            if (o["kilo_kg"] is null or DBNull) continue;
            var kilo = o.Ondalik("kilo_kg");
            app.Db.Guncelle("olcum", new Kayit
            {
                ["onceki_fark_kg"] = onceki.HasValue ? Yuvarla(kilo - onceki.Value, 1) : null,
                ["toplam_degisim_kg"] = ilk.HasValue ? Yuvarla(kilo - ilk.Value, 1) : null,
            }, o.Id);
            // Example: weights 80, 78.5 and 79 give previous differences null, −1.5 and +0.5, and
            // totals null, −1.5 and −1.0.
            ilk ??= kilo;
            onceki = kilo;
        }
    }

    // ── Anketler / ölçekler ─────────────────────────────────────────────────

    /// <summary>Ölçek tanımı. TERS maddeler 1 tabanlı sıra numarası (yüksek = iyi, puanı ters çevrilir).</summary>
    public sealed record Scale(string Kod, string Ad, string Yonerge,
        (int Puan, string Metin)[] Secenekler, string[] Maddeler, int[] Ters,
        (int Alt, int Ust, string Siddet)[] Bantlar, int RiskMadde, int RiskEsik, int TekrarHafta);

    /// <summary>
    /// PHQ-9 flags risk when item 9 scores 1 or more. GAD-7 has 0 as its risk item, which means no
    /// risk check. Both repeat every 4 weeks.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Scale> Olcekler = new Dictionary<string, Scale>
    {
        ["phq9"] = new("phq9", "PHQ-9 (depresyon taraması)",
            "Son 2 hafta içinde aşağıdaki sorunlar sizi ne sıklıkta rahatsız etti?",
            new[] { (0, "Hiç"), (1, "Birkaç gün"), (2, "Günlerin yarısından fazlası"), (3, "Neredeyse her gün") },
            new[]
            {
                "Bir şeyler yapmaya karşı ilgi ya da keyif alamama",
                "Kendini çökkün, kederli ya da umutsuz hissetme",
                "Uykuya dalmakta, uykuyu sürdürmekte güçlük ya da çok fazla uyuma",
                "Yorgunluk ya da enerji azlığı",
                "İştahsızlık ya da aşırı yeme",
                "Kendini kötü hissetme; başarısız olduğunu ya da kendini veya aileni hayal kırıklığına uğrattığını düşünme",
                "Okuma ya da televizyon izleme gibi işlere dikkatini vermekte güçlük",
                "Başkalarının fark edeceği kadar yavaş hareket etme ya da konuşma; ya da tersine, her zamankinden çok huzursuz ve kıpır kıpır olma",
                "Ölmüş olmanın daha iyi olacağı ya da kendine bir şekilde zarar verme düşünceleri",
            },
            Array.Empty<int>(),
            new[] { (0, 4, "Minimal"), (5, 9, "Hafif"), (10, 14, "Orta"), (15, 19, "Orta-ağır"), (20, 27, "Ağır") },
            9, 1, 4),
        ["gad7"] = new("gad7", "GAD-7 (yaygın anksiyete taraması)",
            "Son 2 hafta içinde aşağıdaki sorunlar sizi ne sıklıkta rahatsız etti?",
            new[] { (0, "Hiç"), (1, "Birkaç gün"), (2, "Günlerin yarısından fazlası"), (3, "Neredeyse her gün") },
            new[]
            {
                "Sinirli, kaygılı ya da gergin hissetme",
                "Endişelenmeyi durduramama ya da kontrol edememe",
                "Farklı şeyler hakkında çok fazla endişelenme",
                "Rahatlamakta güçlük çekme",
                "Yerinde duramayacak kadar huzursuz olma",
                "Kolayca canı sıkılma ya da sinirlenme",
                "Korkunç bir şey olacakmış gibi korku hissetme",
            },
            Array.Empty<int>(),
            new[] { (0, 4, "Minimal"), (5, 9, "Hafif"), (10, 14, "Orta"), (15, 21, "Ağır") },
            0, 0, 4),
    };

    public static string Siddet(Scale olcek, int puan)
    {
        // Bands are inclusive on both ends. A score outside every band gives "—".
        foreach (var (alt, ust, siddet) in olcek.Bantlar)
            if (puan >= alt && puan <= ust) return siddet;
        return "—";
    }

    /// <summary>Cevapları puanlar: (toplam, şiddet, risk_uyarısı ∈ {0,1}).</summary>
    public static (int Toplam, string Siddet, int Risk) OlcekPuanla(string kod, IReadOnlyList<string> cevaplar)
    {
        // Unknown codes throw. The answer count must equal the item count exactly.
        if (!Olcekler.TryGetValue(kod, out var olcek)) throw new Hata("Tanımsız ölçek.");
        var n = olcek.Maddeler.Length;
        if (cevaplar.Count != n) throw new Hata($"Tüm maddeler cevaplanmalı ({olcek.Ad}: {n} madde, {cevaplar.Count} cevap).");
        var asgari = olcek.Secenekler.Min(s => s.Puan);
        var azami = olcek.Secenekler.Max(s => s.Puan);
        var toplam = 0;
        for (var i = 0; i < cevaplar.Count; i++)
        {
            var c = cevaplar[i];
            // Each answer must be an integer within the lowest and highest option points, and an
            // error names the 1-based item.
            if (!Cevir.SayisalMi(c) || Cevir.Tam(c) < asgari || Cevir.Tam(c) > azami)
                throw new Hata($"{i + 1}. madde için geçersiz cevap ({asgari}–{azami} arası olmalı).");
            var puan = (int)Cevir.Tam(c);
            // Reverse items score highest + lowest − answer. Example: on 0–3 an answer of 1 counts
            // as 2.
            toplam += olcek.Ters.Contains(i + 1) ? azami + asgari - puan : puan;
        }
        // Example: a PHQ-9 total of 12 is "Orta", and an item-9 answer of 1 sets risk to 1.
        var risk = olcek.RiskMadde > 0 && Cevir.Tam(cevaplar[olcek.RiskMadde - 1]) >= olcek.RiskEsik ? 1 : 0;
        return (toplam, Siddet(olcek, toplam), risk);
    }
    public static (int Toplam, string Siddet, int Risk) OlcekPuanla(string kod, IEnumerable<int> cevaplar) =>
        OlcekPuanla(kod, cevaplar.Select(c => c.ToString(Inv)).ToList());

    /// <summary>Virgül/boşluk/noktalı virgülle ayrılmış cevap listesini çözer.</summary>
    public static List<string> CevaplariCoz(object? metin) =>
        Metin(metin) is { Length: > 0 } s
            ? Regex.Split(s, @"[\s,;]+").Where(x => x.Length > 0).ToList()
            : new List<string>();

    /// <summary>
    /// Pre-save hook: resolves the scale, fills author and expert on creation, scores the answers
    /// and links to the previous score.
    /// </summary>
    public static Kayit OlcekOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        var kod = k.Metin("olcek_kodu");
        if (!Olcekler.TryGetValue(kod, out var olcek)) throw new Hata("Ölçek seçin.");
        if (eski == null)
        {
            KlinikDenetle(app, k.Tam("danisan_id"), "Ölçek uygulaması");
            if (Cevir.Bos(k["yazar_id"])) { var u = KullaniciId(app); k["yazar_id"] = u > 0 ? u : null; }
            if (Cevir.Bos(k["uzman_id"])) { var x = UzmanId(app, k.Tam("yazar_id")); k["uzman_id"] = x != 0 ? x : null; }
        }
        else k["yazar_id"] = eski["yazar_id"];
        // Answers are split on spaces, commas or semicolons, then stored again as a plain comma
        // list of integers.
        var cevaplar = CevaplariCoz(k["cevaplar"]);
        var (toplam, siddet, risk) = OlcekPuanla(kod, cevaplar);
        k["cevaplar"] = string.Join(",", cevaplar.Select(c => Cevir.Tam(c).ToString(Inv)));
        k["toplam_puan"] = toplam;
        k["siddet_duzeyi"] = siddet;
        k["risk_uyarisi"] = risk;
        var tarih = Cevir.Bos(k["tarih"]) ? Tr.Simdi() : k.Metin("tarih");
        // Takes the most recent earlier-dated application of the same scale for the client,
        // excluding the record itself.
        var onceki = app.Db.Deger(
            "SELECT `toplam_puan` FROM `olcek_uygulama` WHERE `danisan_id` = ? AND `olcek_kodu` = ? AND `id` <> ? AND `tarih` < ? ORDER BY `tarih` DESC LIMIT 1",
            k.Tam("danisan_id"), kod, eski?.Id ?? 0L, tarih);
        long? oncekiPuan = onceki is null or DBNull ? null : Cevir.Tam(onceki);
        k["onceki_puan"] = oncekiPuan;
        // Change is this total minus the previous one. Example: 12 after 15 gives −3.
        k["degisim"] = oncekiPuan == null ? null : toplam - oncekiPuan.Value;
        // Next date is the date part plus TekrarHafta × 7 days, so 28 days for both scales.
        k["sonraki_tarih"] = Tr.TarihEkle(Gun(tarih), olcek.TekrarHafta * 7, "day");
        // On edits, only the author can change the encrypted comment.
        return eski == null ? SifreliPaketle(app, "olcek_uygulama", k, null) : SifreliPaketle(app, "olcek_uygulama", k, eski, YazarMi(app, eski));
    }

    /// <summary>Bir danışan-ölçek satırları içinde yalnız en yenisi son uygulama olarak işaretlenir.</summary>
    public static void OlcekSonIsaretle(Uygulama app, long danisanId, string kod)
    {
        // All rows for this client and scale are reset first, so exactly one row ends up marked.
        app.Db.Sorgu("UPDATE `olcek_uygulama` SET `son_uygulama` = 0 WHERE `danisan_id` = ? AND `olcek_kodu` = ?",
            danisanId, kod);
        var son = app.Db.DegerTam(
            "SELECT `id` FROM `olcek_uygulama` WHERE `danisan_id` = ? AND `olcek_kodu` = ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1",
            danisanId, kod);
        // Newest by date, with ties broken by id.
        if (son != 0) app.Db.Guncelle("olcek_uygulama", new Kayit { ["son_uygulama"] = 1 }, son);
    }

    // ── Besin içeriği başlangıç paketi ──────────────────────────────────────
    // Besin değerleri 100 g başına.
    static readonly (string Ad, string Grup, string Olcu, double OlcuGram, string Degisim, double DegisimGram,
        double Kcal, double P, double K, double Y, double L, string Alerjenler, string Etiketler)[] BesinPaketi =
    {
        ("Tam buğday ekmeği", "tahil_ekmek", "1 ince dilim", 25, "ekmek", 25, 247, 13.0, 41.0, 3.4, 7.0, "gluten", "yuksek_lif,vegan"),
        ("Çavdar ekmeği", "tahil_ekmek", "1 ince dilim", 25, "ekmek", 25, 259, 8.5, 48.0, 3.3, 5.8, "gluten", "vegan"),
        ("Beyaz ekmek", "tahil_ekmek", "1 ince dilim", 25, "ekmek", 25, 265, 9.0, 49.0, 3.2, 2.7, "gluten", "vegan"),
        ("Glutensiz ekmek", "tahil_ekmek", "1 dilim", 30, "ekmek", 30, 250, 4.0, 48.0, 5.0, 4.0, "", "glutensiz,vegan"),
        ("Yulaf ezmesi", "tahil_ekmek", "1 yemek kaşığı", 10, "ekmek", 20, 389, 16.9, 66.0, 6.9, 10.6, "gluten", "yuksek_lif,vegan"),
        ("Bulgur pilavı", "tahil_ekmek", "1 yemek kaşığı", 20, "ekmek", 50, 150, 3.5, 25.0, 4.0, 4.0, "gluten", "vejetaryen"),
        ("Pirinç pilavı", "tahil_ekmek", "1 yemek kaşığı", 20, "ekmek", 50, 160, 2.8, 28.0, 4.0, 0.5, "", "glutensiz,vejetaryen"),
        ("Tam buğday makarna (haşlanmış)", "tahil_ekmek", "1 yemek kaşığı", 20, "ekmek", 60, 124, 5.3, 26.5, 0.5, 4.5, "gluten", "vegan"),
        ("Kinoa (haşlanmış)", "tahil_ekmek", "1 yemek kaşığı", 20, "ekmek", 60, 120, 4.4, 21.3, 1.9, 2.8, "", "glutensiz,vegan"),

        ("Süt (yarım yağlı)", "sut_urunleri", "1 su bardağı", 200, "sut", 200, 46, 3.3, 4.8, 1.5, 0.0, "laktoz", "vejetaryen"),
        ("Laktozsuz süt", "sut_urunleri", "1 su bardağı", 200, "sut", 200, 46, 3.3, 4.8, 1.5, 0.0, "", "laktozsuz,vejetaryen"),
        ("Yoğurt (yarım yağlı)", "sut_urunleri", "1 kase", 200, "sut", 200, 63, 5.3, 7.0, 1.6, 0.0, "laktoz", "vejetaryen"),
        ("Kefir", "sut_urunleri", "1 su bardağı", 200, "sut", 200, 52, 3.4, 4.5, 2.0, 0.0, "laktoz", "vejetaryen"),
        ("Beyaz peynir (tam yağlı)", "sut_urunleri", "1 kibrit kutusu", 30, "et", 30, 264, 17.0, 1.5, 21.0, 0.0, "laktoz", "vejetaryen"),
        ("Lor peyniri", "sut_urunleri", "1 yemek kaşığı", 20, "et", 60, 98, 12.0, 3.2, 4.3, 0.0, "laktoz", "vejetaryen"),
        ("Kaşar peyniri", "sut_urunleri", "1 ince dilim", 20, "et", 30, 370, 26.0, 2.0, 29.0, 0.0, "laktoz", "vejetaryen"),

        ("Yumurta (haşlanmış)", "yumurta", "1 adet", 50, "et", 50, 143, 12.6, 0.7, 9.5, 0.0, "yumurta", "vejetaryen,glutensiz"),

        ("Tavuk göğsü (ızgara)", "et_tavuk_balik", "1 köfte büyüklüğü", 30, "et", 30, 165, 31.0, 0.0, 3.6, 0.0, "", "glutensiz,laktozsuz"),
        ("Dana kıyma köfte (ızgara)", "et_tavuk_balik", "1 köfte", 30, "et", 30, 217, 26.0, 0.0, 12.0, 0.0, "", "glutensiz,laktozsuz"),
        ("Somon (ızgara)", "et_tavuk_balik", "1 porsiyon", 120, "et", 30, 206, 22.0, 0.0, 12.0, 0.0, "deniz_urunu", "glutensiz"),
        ("Ton balığı (suda, süzülmüş)", "et_tavuk_balik", "1 yemek kaşığı", 20, "et", 30, 116, 26.0, 0.0, 1.0, 0.0, "deniz_urunu", "glutensiz"),

        ("Kuru fasulye yemeği", "baklagil", "1 yemek kaşığı", 25, "ekmek", 75, 127, 8.7, 22.8, 0.5, 6.4, "", "vegan,yuksek_lif"),
        ("Nohut (haşlanmış)", "baklagil", "1 yemek kaşığı", 20, "ekmek", 60, 164, 8.9, 27.4, 2.6, 7.6, "", "vegan,yuksek_lif"),
        ("Mercimek çorbası", "tarif", "1 kase", 200, "yok", 0, 60, 3.6, 9.0, 1.0, 2.0, "", "vegan"),

        ("Zeytinyağı", "yag", "1 tatlı kaşığı", 5, "yag", 5, 884, 0.0, 0.0, 100.0, 0.0, "", "vegan,glutensiz"),
        ("Tereyağı", "yag", "1 tatlı kaşığı", 5, "yag", 5, 717, 0.9, 0.1, 81.0, 0.0, "laktoz", "vejetaryen"),
        ("Siyah zeytin", "yag", "1 adet", 4, "yag", 20, 115, 0.8, 6.0, 10.7, 3.2, "", "vegan"),
        ("Ceviz içi", "kuruyemis_tohum", "1 adet (2 yarım)", 5, "yag", 7, 654, 15.0, 14.0, 65.0, 6.7, "kuruyemis", "vegan"),
        ("Çiğ badem", "kuruyemis_tohum", "1 adet", 1.2, "yag", 9, 579, 21.0, 22.0, 50.0, 12.5, "kuruyemis", "vegan"),
        ("Fındık", "kuruyemis_tohum", "1 adet", 1.5, "yag", 8, 628, 15.0, 17.0, 61.0, 9.7, "kuruyemis", "vegan"),
        ("Yer fıstığı ezmesi", "kuruyemis_tohum", "1 tatlı kaşığı", 10, "yag", 8, 588, 25.0, 20.0, 50.0, 6.0, "yer_fistigi", "vegan"),

        ("Elma", "meyve", "1 orta boy", 150, "meyve", 120, 52, 0.3, 14.0, 0.2, 2.4, "", "vegan,glutensiz"),
        ("Muz", "meyve", "1 orta boy", 120, "meyve", 60, 89, 1.1, 23.0, 0.3, 2.6, "", "vegan,glutensiz"),
        ("Portakal", "meyve", "1 orta boy", 150, "meyve", 150, 47, 0.9, 12.0, 0.1, 2.4, "", "vegan,glutensiz"),
        ("Çilek", "meyve", "1 su bardağı", 150, "meyve", 150, 32, 0.7, 7.7, 0.3, 2.0, "", "vegan,glutensiz"),

        ("Domates", "sebze", "1 orta boy", 120, "sebze", 200, 18, 0.9, 3.9, 0.2, 1.2, "", "vegan,glutensiz"),
        ("Salatalık", "sebze", "1 orta boy", 150, "sebze", 200, 15, 0.7, 3.6, 0.1, 0.5, "", "vegan,glutensiz"),
        ("Mevsim salata (yağsız)", "sebze", "1 kase", 150, "sebze", 200, 20, 1.0, 4.0, 0.2, 1.8, "", "vegan,glutensiz"),
        ("Brokoli (haşlanmış)", "sebze", "1 porsiyon", 150, "sebze", 150, 35, 2.4, 7.2, 0.4, 3.3, "", "vegan,glutensiz,yuksek_lif"),
        ("Zeytinyağlı taze fasulye", "tarif", "1 porsiyon", 200, "sebze", 200, 85, 1.8, 7.0, 5.5, 3.0, "", "vegan,glutensiz"),
        ("Ispanak yemeği (kıymasız)", "tarif", "1 porsiyon", 200, "sebze", 200, 70, 3.0, 5.0, 4.5, 2.5, "", "vejetaryen"),

        ("Bal", "tatli", "1 tatlı kaşığı", 10, "yok", 0, 304, 0.3, 82.0, 0.0, 0.0, "", "vejetaryen,glutensiz"),
        ("Tahin", "kuruyemis_tohum", "1 tatlı kaşığı", 10, "yag", 8, 595, 17.0, 21.0, 54.0, 9.0, "", "vegan"),
        ("Soya sütü", "icecek", "1 su bardağı", 200, "sut", 200, 41, 3.0, 3.5, 1.8, 0.5, "soya", "vegan,laktozsuz"),
    };

    /// <summary>
    /// Consent type codes and labels. EksikOnamlar requires three of these for everyone and
    /// veli_onami for minors.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> OnamTurleri = new Dictionary<string, string>
    {
        ["kvkk_aydinlatma"] = "KVKK aydınlatma metni",
        ["acik_riza_saglik"] = "Sağlık verisi açık rıza",
        ["hizmet_sozlesmesi"] = "Hizmet sözleşmesi / bilgilendirilmiş onam",
        ["online_mesafeli"] = "Online seans ön bilgilendirme ve mesafeli sözleşme",
        ["veli_onami"] = "Veli onamı (18 yaş altı)",
        ["uzman_paylasim"] = "Uzmanlar arası özet paylaşım onayı",
        ["ticari_ileti"] = "Ticari ileti (İYS) onayı",
    };

    /// <summary>
    /// An empty or missing setting falls back to the built-in default version.
    /// </summary>
    public static string OnamSurumu(Uygulama app) => Metin(app.SektorAyar("onam_surumu", "v2026.1")) is { Length: > 0 } s ? s : "v2026.1";

    public static bool OnamVar(Uygulama app, long danisanId, string tur, bool guncel = false)
    {
        // Withdrawn consents never count. With guncel the row must also match the current text
        // version.
        var sql = "SELECT COUNT(*) FROM `onam_kaydi` WHERE `danisan_id` = ? AND `tur` = ? AND `geri_cekildi` = 0";
        var p = new List<object?> { danisanId, tur };
        if (guncel) { sql += " AND `metin_surumu` = ?"; p.Add(OnamSurumu(app)); }
        return app.Db.DegerTam(sql, p.ToArray()) > 0;
    }

    /// <summary>Danışanın eksik ya da güncel sürümde olmayan zorunlu onamları.</summary>
    public static List<(string Tur, string Durum)> EksikOnamlar(Uygulama app, Kayit d)
    {
        var turler = new List<string> { "kvkk_aydinlatma", "acik_riza_saglik", "hizmet_sozlesmesi" };
        if (Yas(d["dogum_tarihi"]) is < 18) turler.Add("veli_onami");
        var eksik = new List<(string Tur, string Durum)>();
        foreach (var tur in turler)
        {
            // "eksik" means no valid consent at all. "eski" means one exists but not for the
            // current version.
            if (!OnamVar(app, d.Id, tur)) eksik.Add((tur, "eksik"));
            else if (!OnamVar(app, d.Id, tur, true)) eksik.Add((tur, "eski"));
        }
        return eksik;
    }

    /// <summary>Klinik kayıtların ön koşulu: aydınlatma onamı zorunlu (ayardan esnetilebilir), 18 yaş altında veli onamı.</summary>
    public static void KlinikDenetle(Uygulama app, long danisanId, string kayitAdi)
    {
        // A zero or unknown client id passes without checks.
        var d = danisanId != 0 ? app.Bul("danisan", danisanId) : null;
        if (d == null) return;
        var yas = Yas(d["dogum_tarihi"]);
        // A minor needs a guardian name and a guardian consent of any version. Both gaps are
        // reported in one message.
        if (yas is < 18)
        {
            var eksik = new List<string>();
            if (Metin(d["veli_ad_soyad"]).Length == 0) eksik.Add("veli adı soyadı");
            if (!OnamVar(app, danisanId, "veli_onami")) eksik.Add("geçerli veli onamı");
            if (eksik.Count > 0)
                throw new Hata($"{kayitAdi} açılamaz: danışan 18 yaşından küçük ({yas}) ve {string.Join(" ile ", eksik)} kaydı yok.");
        }
        if (!OnamVar(app, danisanId, "kvkk_aydinlatma"))
        {
            var mesaj = $"{kayitAdi}: danışanın KVKK aydınlatma kaydı yok. Önce Onam kayıtları ekranından aydınlatmayı kaydedin.";
            // The "uyari" setting turns a missing information consent into a notice. Any other
            // value blocks the save.
            if (Metin(app.SektorAyar("onam_denetimi", "engelle")) == "uyari")
                app.Bildir("uyari", mesaj);
            else
                throw new Hata(mesaj + " (Ayarlardan \"yalnızca uyar\" moduna alınabilir.)");
        }
    }

    public static Kayit OnamOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A missing text version is stamped with the current one.
        if (Metin(k["metin_surumu"]).Length == 0) k["metin_surumu"] = OnamSurumu(app);
        // An existing withdrawal date is kept. Clearing the withdrawal also clears the date.
        if (k.Bool("geri_cekildi")) k["geri_cekilme_tarihi"] = Cevir.Bos(k["geri_cekilme_tarihi"]) ? Tr.Simdi() : k["geri_cekilme_tarihi"];
        else k["geri_cekilme_tarihi"] = null;
        if (Cevir.Bos(k["kaydeden_id"])) { var u = KullaniciId(app); k["kaydeden_id"] = u > 0 ? u : null; }
        return k;
    }

    /// <summary>Danışanın uzmanlar arası paylaşım işaretini geçerli paylaşım onamından yeniden türetir.</summary>
    public static void PaylasimYenile(Uygulama app, long danisanId)
    {
        // Recomputed from non-withdrawn uzman_paylasim consents. KosulKlinik reads this flag for
        // secondary experts.
        if (danisanId > 0)
            app.Db.Guncelle("danisan", new Kayit { ["uzmanlar_arasi_paylasim"] = OnamVar(app, danisanId, "uzman_paylasim") ? 1 : 0 }, danisanId);
    }

    /// <summary>
    /// Statuses that occupy a time slot. The SQL in CakismaDenetle repeats the same list.
    /// </summary>
    public static readonly string[] AktifRandevu = { "planlandi", "onaylandi", "geldi" };

    public static Kayit DanisanOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        var tel = TelNormal(k["telefon"]);
        if (tel.Length > 0 && !k.Bool("ayni_telefon_onay"))
        {
            // Compares normalized numbers, so different spellings of the same phone still match.
            // The record itself is excluded by id.
            foreach (var o in app.Db.Satirlar("SELECT `id`, `dosya_no`, `ad_soyad`, `telefon` FROM `danisan` WHERE `telefon` IS NOT NULL AND `id` <> ?", eski?.Id ?? 0))
                if (TelNormal(o["telefon"]) == tel)
                    throw new Hata($"Bu telefon numarası {o.Metin("dosya_no")} numaralı danışana ({o.Metin("ad_soyad")}) kayıtlı; mükerrer dosya açmayın. Numara bilerek ortak kullanılıyorsa (ör. veli telefonu) \"Aynı telefon bilerek kullanılıyor\" kutusunu işaretleyin.");
        }
        // A secondary expert equal to the responsible one is dropped.
        if (!Cevir.Bos(k["ikinci_uzman_id"]) && k.Tam("ikinci_uzman_id") == k.Tam("sorumlu_uzman_id"))
            k["ikinci_uzman_id"] = null;
        if (k.Metin("fatura_tipi") == "kurumsal_stopajli" && Metin(k["kurum_unvani"]).Length == 0)
            throw new Hata("Kurumsal (stopajlı) danışanda kurum ünvanı zorunludur.");
        var yas = Yas(k["dogum_tarihi"]);
        // Only a notice here. The block happens in KlinikDenetle when a clinical record is opened.
        if (yas is < 18 && Metin(k["veli_ad_soyad"]).Length == 0)
            app.Bildir("uyari", "18 yaş altı danışan: veli bilgisi ve veli onamı girilmeden klinik kayıt açılamaz.");
        return k;
    }

    public static decimal DanisanBakiye(Uygulama app, long id)
    {
        // Refunded packages count only used sessions at the unit price. Other packages count their
        // full net amount.
        var paket = app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `durum` = 'iade' THEN `kullanilan_seans` * `birim_seans_fiyati` ELSE `net_tutar` END), 0) FROM `paket_satis` WHERE `danisan_id` = ?", id);
        var seans = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tahakkuk_tutari`), 0) FROM `randevu` WHERE `danisan_id` = ? AND `paket_satis_id` IS NULL", id);
        var tahsilat = app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `iade_mi` = 1 THEN -`tutar` ELSE `tutar` END), 0) FROM `tahsilat` WHERE `danisan_id` = ?", id);
        // Example: packages 5000, non-package session fees 800, payments 3000 and one refund of
        // 500 give 5000 + 800 − 2500 = 3300 owed.
        return Yuvarla(paket + seans - tahsilat, 2);
    }

    /// <summary>
    /// Only active and frozen packages count toward remaining sessions.
    /// </summary>
    public static long DanisanKalanSeans(Uygulama app, long id) => app.Db.DegerTam(
        "SELECT COALESCE(SUM(`kalan_seans`), 0) FROM `paket_satis` WHERE `danisan_id` = ? AND `durum` IN ('aktif', 'donduruldu')", id);

    /// <summary>Son 90 günde ya da anamnezde risk işareti var mı.</summary>
    public static int? DanisanRisk(Uygulama app, long id)
    {
        // Non-clinical users get null instead of a risk flag.
        if (!Klinik(app)) return null;
        // Scale risk counts only in the last 90 days. Anamnesis risk counts regardless of date.
        var n = app.Db.DegerTam("SELECT COUNT(*) FROM `olcek_uygulama` WHERE `danisan_id` = ? AND `risk_uyarisi` = 1 AND `tarih` >= ?", id, Tr.TarihEkle(Tr.Bugun(), -90, "day"));
        var m = app.Db.DegerTam("SELECT COUNT(*) FROM `anamnez` WHERE `danisan_id` = ? AND (`risk_taramasi` = 'yuksek' OR `kendine_zarar_dusuncesi` = 1)", id);
        return n + m > 0 ? 1 : 0;
    }

    public static Kayit PaketOnce(Kayit p, Kayit? eski, Uygulama app)
    {
        // Session count and list price are taken from the service only when left empty.
        var hizmet = !Cevir.Bos(p["hizmet_id"]) ? app.Bul("hizmet", p.Tam("hizmet_id")) : null;
        if (Cevir.Bos(p["seans_sayisi"]) && hizmet != null) p["seans_sayisi"] = hizmet.Tam("seans_sayisi");
        if (Cevir.NullVeyaBos(p["liste_fiyati"]) && hizmet != null) p["liste_fiyati"] = hizmet.Ondalik("fiyat");
        if (p.Tam("seans_sayisi") < 1) throw new Hata("Paketin seans sayısı en az 1 olmalı.");
        if (p.Ondalik("indirim_tutari") > p.Ondalik("liste_fiyati")) throw new Hata("İndirim tutarı liste fiyatını aşamaz.");
        if (Cevir.Bos(p["uzman_id"]))
        {
            var d = app.Bul("danisan", p.Tam("danisan_id"));
            p["uzman_id"] = Cevir.Bos(hizmet?["uzman_id"]) ? d?["sorumlu_uzman_id"] : hizmet?["uzman_id"];
        }
        // Frozen days extend validity. A reversed freeze range counts as 0 days.
        var dondurulan = (!Cevir.Bos(p["dondurma_baslangic"]) && !Cevir.Bos(p["dondurma_bitis"]))
            ? Math.Max(0, GunFarki(p["dondurma_baslangic"], p["dondurma_bitis"])) : 0;
        // Validity is recomputed when the sale or freeze dates change, unless the user also edited
        // the end date in the same save.
        var satisDegisti = eski != null &&
            (Cevir.MetinVeyaNull(eski["satis_tarihi"]) != Cevir.MetinVeyaNull(p["satis_tarihi"])
             || Cevir.MetinVeyaNull(eski["dondurma_baslangic"]) != Cevir.MetinVeyaNull(p["dondurma_baslangic"])
             || Cevir.MetinVeyaNull(eski["dondurma_bitis"]) != Cevir.MetinVeyaNull(p["dondurma_bitis"]))
            && Cevir.MetinVeyaNull(eski["gecerlilik_bitis"]) == Cevir.MetinVeyaNull(p["gecerlilik_bitis"]);
        if ((Cevir.Bos(p["gecerlilik_bitis"]) || satisDegisti) && !Cevir.Bos(p["satis_tarihi"]))
        {
            var s = hizmet?.Tam("gecerlilik_gun") ?? 0L;
            // The default validity is 90 days. Example: a service with no validity and a 10-day
            // freeze ends 100 days after the sale.
            p["gecerlilik_bitis"] = Tr.TarihEkle(p["satis_tarihi"], (int)(s != 0 ? s : 90) + dondurulan, "day");
        }
        // Counts appointments deducted from this package. Session count cannot fall below them.
        var kullanilan = eski != null ? app.Db.DegerTam("SELECT COUNT(*) FROM `randevu` WHERE `paket_satis_id` = ? AND `paketten_dusuldu` = 1", eski.Id) : 0L;
        if (kullanilan > p.Tam("seans_sayisi"))
            throw new Hata($"Bu paketten {kullanilan} seans kullanılmış; seans sayısı bunun altına düşürülemez.");
        p["kullanilan_seans"] = kullanilan;
        p["durum"] = PaketDurumu(p, p.Tam("seans_sayisi") - kullanilan);
        return p;
    }

    public static string PaketDurumu(Kayit p, long kalan)
    {
        // Order of checks: refunded, then frozen today, then used up, then expired, otherwise
        // active. Dates compare as yyyy-MM-dd text.
        if (p.Metin("durum") == "iade") return "iade";
        var bugun = Tr.Bugun();
        var dBas = Gun(p.Metin("dondurma_baslangic"));
        var dBit = Gun(p.Metin("dondurma_bitis"));
        if (dBas.Length > 0 && dBit.Length > 0 && string.CompareOrdinal(dBas, bugun) <= 0 && string.CompareOrdinal(bugun, dBit) <= 0)
            return "donduruldu";
        if (kalan <= 0) return "bitti";
        var son = Gun(p.Metin("gecerlilik_bitis"));
        if (son.Length > 0 && string.CompareOrdinal(son, bugun) < 0) return "suresi_doldu";
        return "aktif";
    }

    public static void PaketYenile(Uygulama app, long id)
    {
        var p = app.Db.Satir("SELECT * FROM `paket_satis` WHERE `id` = ?", id);
        if (p == null) return;
        var kullanilan = app.Db.DegerTam("SELECT COUNT(*) FROM `randevu` WHERE `paket_satis_id` = ? AND `paketten_dusuldu` = 1", id);
        // Payments minus refunds. The remaining debt is the net amount minus this.
        var odenen = app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `iade_mi` = 1 THEN -`tutar` ELSE `tutar` END), 0) FROM `tahsilat` WHERE `paket_satis_id` = ?", id);
        var kalan = p.Tam("seans_sayisi") - kullanilan;
        app.Db.Guncelle("paket_satis", new Kayit
        {
            ["kullanilan_seans"] = kullanilan,
            ["kalan_seans"] = kalan,
            ["odenen"] = Yuvarla(odenen, 2),
            ["kalan_borc"] = Yuvarla(p.Ondalik("net_tutar") - odenen, 2),
            ["durum"] = PaketDurumu(p, kalan),
        }, id);
    }

    // ── Randevu ─────────────────────────────────────────────────────────────

    public static Kayit RandevuOnce(Kayit r, Kayit? eski, Uygulama app)
    {
        // The package must belong to the appointment's client. It also supplies the service when
        // none is chosen.
        var paket = !Cevir.Bos(r["paket_satis_id"]) ? app.Bul("paket_satis", r.Tam("paket_satis_id")) : null;
        if (paket != null && paket.Tam("danisan_id") != r.Tam("danisan_id")) throw new Hata("Seçilen paket bu danışana ait değil.");
        if (paket != null && Cevir.Bos(r["hizmet_id"])) r["hizmet_id"] = paket["hizmet_id"];
        var hizmet = !Cevir.Bos(r["hizmet_id"]) ? app.Bul("hizmet", r.Tam("hizmet_id")) : null;
        var uzmanKatalog = !Cevir.Bos(r["uzman_id"]) ? app.Bul("uzman", r.Tam("uzman_id")) : null;
        // Duration comes from the service, then the expert's default, else 50 minutes.
        if (Cevir.Bos(r["sure_dk"]))
        {
            var s = hizmet?.Tam("sure_dk") ?? 0L;
            var us = uzmanKatalog?.Tam("varsayilan_seans_dk") ?? 0L;
            r["sure_dk"] = s != 0 ? s : (us != 0 ? us : 50L);
        }
        var bas = Cevir.Tarih(r["baslangic"]);
        // The end time is always recomputed from start and duration.
        if (!Cevir.Bos(r["baslangic"]) && bas != null) r["bitis"] = Zaman(bas.Value.AddMinutes(r.Tam("sure_dk")));
        // Only office appointments keep a room.
        if ((r.MetinVeyaNull("yer") ?? "ofis") != "ofis") r["oda"] = null;
        // A package fixes the fee at its per-session price, overriding any entered fee.
        if (paket != null) r["ucret"] = paket.Ondalik("birim_seans_fiyati");
        else if (Cevir.NullVeyaBos(r["ucret"])) r["ucret"] = hizmet?.Ondalik("fiyat") ?? 0m;

        var durum = r.MetinVeyaNull("durum") ?? "planlandi";
        if ((durum == "iptal" || durum == "gec_iptal") && Cevir.Bos(r["iptal_zamani"])) r["iptal_zamani"] = Tr.Simdi();
        // Applies only when the status changes into a cancellation. Example: with 24 hours set, a
        // 10:00 appointment cancelled at 14:00 the day before becomes gec_iptal.
        if (durum == "iptal" && bas != null && eski?.Metin("durum") is not ("iptal" or "gec_iptal"))
        {
            var sinir = bas.Value.AddHours(-Cevir.Tam(app.SektorAyar("iptal_suresi_saat", 24)));
            if (Cevir.Tarih(r["iptal_zamani"]) is { } it && it > sinir) r["durum"] = durum = "gec_iptal";
        }
        // Non-cancelled statuses lose any cancellation time.
        if (durum != "iptal" && durum != "gec_iptal") r["iptal_zamani"] = null;
        var cezaIptal = hizmet?.Ondalik("gec_iptal_ucret_orani") ?? 0m;
        var cezaGelmeme = hizmet?.Ondalik("gelmeme_ucret_orani") ?? 0m;
        var liste = r.Ondalik("ucret");
        // Example: a 1000 fee with a 50 % late-cancel rate accrues 500. Planned or cancelled
        // appointments accrue 0.
        r["tahakkuk_tutari"] = durum switch
        {
            "geldi" => Yuvarla(liste, 2),
            "gec_iptal" => Yuvarla(liste * cezaIptal / 100, 2),
            "gelmedi" => Yuvarla(liste * cezaGelmeme / 100, 2),
            _ => 0m,
        };
        // A session is deducted for attendance, and for a late cancel or no-show only when that
        // rate is positive.
        var dusecek = paket != null && ((durum == "geldi") ||
            (durum == "gec_iptal" && cezaIptal > 0) || (durum == "gelmedi" && cezaGelmeme > 0));
        // An appointment already deducted from the same package skips the refund, expiry and
        // capacity checks.
        var zatenDusuldu = eski != null && eski.Bool("paketten_dusuldu") && eski.Tam("paket_satis_id") == (paket?.Id ?? 0L);
        if (dusecek && !zatenDusuldu)
        {
            if (paket!.Metin("durum") == "iade") throw new Hata("İade edilmiş paketten seans düşülemez.");
            if (Gun(paket.Metin("gecerlilik_bitis")) is { Length: > 0 } gecerlilik && string.CompareOrdinal(Gun(r.Metin("baslangic")), gecerlilik) > 0)
                throw new Hata($"Paketin geçerlilik süresi {Tr.TarihBicim(paket["gecerlilik_bitis"])} tarihinde dolmuş; uzatmak için paketteki geçerlilik bitişini güncelleyin ya da randevuyu paketsiz kaydedin.");
            // Counts other deducted appointments, and fails when they already fill the package.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `randevu` WHERE `paket_satis_id` = ? AND `paketten_dusuldu` = 1 AND `id` <> ?", paket.Id, eski?.Id ?? 0L)
                >= paket.Tam("seans_sayisi"))
                throw new Hata($"Pakette kalan seans yok ({paket.Metin("no")}: {paket.Tam("seans_sayisi")} seansın tamamı kullanıldı). Yeni paket satın alın ya da randevuyu paketsiz kaydedin.");
        }
        r["paketten_dusuldu"] = dusecek ? 1 : 0;

        // Conflicts are checked only for slot-holding statuses that have a start and an expert.
        if (AktifRandevu.Contains(durum) && !Cevir.Bos(r["baslangic"]) && !Cevir.Bos(r["uzman_id"]))
            CakismaDenetle(app, r, eski?.Id ?? 0L, uzmanKatalog);

        // Only new repeating appointments get a series number. SeriUret copies it to every
        // instance.
        if (eski == null && (r.MetinVeyaNull("tekrar") ?? "yok") != "yok" && Cevir.Bos(r["seri_no"]))
            r["seri_no"] = "SR-" + Saat.Simdi.ToString("yyMMdd-HHmmss", Inv) + "-" + Random.Shared.Next(10, 100).ToString(Inv);
        return r;
    }

    public static void CakismaDenetle(Uygulama app, Kayit r, long haric, Kayit? uzman)
    {
        var bas = Cevir.Tarih(r["baslangic"])!.Value;
        var bit = Cevir.Tarih(r["bitis"]) ?? bas;
        // The expert's gap between sessions widens only expert conflicts. Room and client checks
        // use the bare times.
        var ara = TimeSpan.FromMinutes(uzman?.Tam("seans_arasi_ara_dk") ?? 0);
        // Loads active appointments starting from the day before through the end of the next day,
        // to catch overlaps across midnight.
        var mevcut = app.Db.Satirlar(
            "SELECT `id`, `uzman_id`, `danisan_id`, `oda`, `yer`, `baslangic`, `bitis` FROM `randevu` WHERE `id` <> ? AND `baslangic` >= ? AND `baslangic` < ? AND `durum` IN ('planlandi', 'onaylandi', 'geldi')",
            haric, bas.Date.AddDays(-1).ToString("yyyy-MM-dd 00:00:00", Inv), bas.Date.AddDays(2).ToString("yyyy-MM-dd 00:00:00", Inv));
        foreach (var m in mevcut)
        {
            var mBas = Cevir.Tarih(m["baslangic"])!.Value;
            var mBit = Cevir.Tarih(Cevir.Bos(m["bitis"]) ? m["baslangic"] : m["bitis"]) ?? mBas;
            var aciklama = mBas.ToString("dd.MM.yyyy HH:mm", Inv) + "–" + mBit.ToString("HH:mm", Inv);
            // Example: an existing 10:00–10:50 with a 10-minute gap blocks a new 10:55 start. A
            // new start at 11:00 passes.
            if (m.Tam("uzman_id") == r.Tam("uzman_id") && mBas < bit + ara && mBit + ara > bas)
                throw new Hata($"Uzmanın bu saatte başka randevusu var: {aciklama}" + (ara > TimeSpan.Zero ? $" (seans arası {(int)ara.TotalMinutes} dk dahil)" : string.Empty) + ".");
            if (r.Metin("yer") == "ofis" && !Cevir.Bos(r["oda"]) && m.Metin("yer") == "ofis" && m.Metin("oda") == r.Metin("oda") && mBas < bit && mBit > bas)
                throw new Hata($"Görüşme odası bu saatte dolu: {aciklama}.");
            if (m.Tam("danisan_id") == r.Tam("danisan_id") && mBas < bit && mBit > bas)
                throw new Hata($"Danışanın aynı saatte başka randevusu var: {aciklama}.");
        }
    }

    public static void RandevuSonra(Kayit r, Kayit? eski, Uygulama app)
    {
        // Refreshes both the new and the previous package, so moving an appointment updates both
        // counts.
        foreach (var paketId in new[] { r.Tam("paket_satis_id"), eski?.Tam("paket_satis_id") ?? 0L }.Where(x => x != 0).Distinct())
            PaketYenile(app, paketId);
        // Instances are generated only when the series is first saved.
        if (eski == null && (r.MetinVeyaNull("tekrar") ?? "yok") != "yok" && r.Tam("tekrar_adet") > 1)
            SeriUret(app, r);
    }

    /// <summary>Tekrarlı randevu: seçilen aralıkla kopyalarını oluşturur; çakışanları atlar.</summary>
    public static void SeriUret(Uygulama app, Kayit r)
    {
        var tekrar = r.Metin("tekrar");
        // Unknown repeat values produce no series.
        var aralik = tekrar switch { "haftalik" => ((int Adet, string Birim)?)(1, "week"), "iki_haftada_bir" => (2, "week"), "aylik" => (1, "month"), _ => null };
        if (aralik == null || Cevir.Bos(r["baslangic"])) return;
        // The count includes the original and is capped at 52, so at most 51 copies are made.
        var adet = Math.Min(r.Tam("tekrar_adet"), 52);
        var tarih = Cevir.Tarih(r["baslangic"])!.Value;
        var eklendi = 0;
        var atlananlar = new List<string>();
        var kopyaAlanlari = new[] { "danisan_id", "uzman_id", "hizmet_id", "paket_satis_id", "sure_dk", "yer", "oda", "gorusme_linki", "seri_no", "not" };
        for (var n = 1; n < adet; n++)
        {
            // Each date steps from the previous instance, not from the first start.
            tarih = Tr.SureEkle(tarih, aralik.Value.Adet, aralik.Value.Birim);
            var kayit = new Kayit();
            foreach (var a in kopyaAlanlari) if (r.ContainsKey(a)) kayit[a] = r[a];
            kayit["baslangic"] = Zaman(tarih);
            kayit["tekrar"] = "yok";
            kayit["durum"] = "planlandi";
            if (Cevir.Bos(r["paket_satis_id"])) kayit["ucret"] = r["ucret"];
            // Each copy runs the full save, so conflicts and package limits throw Hata and that
            // date is skipped.
            try { app.Kaydet("randevu", kayit, null, null, KaydetSecenek.SessizSecenek); eklendi++; }
            catch (Hata) { atlananlar.Add(tarih.ToString("dd.MM.yyyy HH:mm", Inv)); }
        }
        app.Bildir(atlananlar.Count > 0 ? "uyari" : "basari",
            $"Seri: {eklendi} randevu daha oluşturuldu" + (atlananlar.Count > 0 ? "; çakışma nedeniyle atlanan tarihler: " + string.Join(", ", atlananlar) : string.Empty) + ".");
    }

    // ── Tahsilat ────────────────────────────────────────────────────────────

    public static (decimal Brut, decimal Kdv, decimal Stopaj, decimal Net) TahsilatAyristir(decimal tutar, string tip, decimal kdvOrani, decimal stopajOrani)
    {
        if (tip == "kurumsal_stopajli")
        {
            // For stopaj invoices the amount received is net. Example: 1000 with 20 % VAT and 10 %
            // stopaj gives gross 909.09, stopaj 90.91, VAT 181.82 and net 1000.
            var bolen = 1 - stopajOrani / 100 + kdvOrani / 100;
            var brut = bolen > 0 ? tutar / bolen : tutar;
            var stopaj = brut * stopajOrani / 100;
            var kdvStp = brut * kdvOrani / 100;
            return (Yuvarla(brut, 2), Yuvarla(kdvStp, 2), Yuvarla(stopaj, 2), Yuvarla(brut - stopaj + kdvStp, 2));
        }
        // Otherwise the amount includes VAT. Example: 1200 at 20 % gives 1000 gross and 200 VAT.
        var b = tutar / (1 + kdvOrani / 100);
        return (Yuvarla(b, 2), Yuvarla(tutar - b, 2), 0m, Yuvarla(tutar, 2));
    }

    public static Kayit TahsilatOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        var danisan = !Cevir.Bos(k["danisan_id"]) ? app.Bul("danisan", k.Tam("danisan_id")) : null;
        var paket = !Cevir.Bos(k["paket_satis_id"]) ? app.Bul("paket_satis", k.Tam("paket_satis_id")) : null;
        if (paket != null && danisan != null && paket.Tam("danisan_id") != danisan.Id) throw new Hata("Seçilen paket bu danışana ait değil.");
        // Expert comes from the package, else from the client's responsible expert.
        if (Cevir.Bos(k["uzman_id"])) k["uzman_id"] = Cevir.Bos(paket?["uzman_id"]) ? danisan?["sorumlu_uzman_id"] : paket?["uzman_id"];
        if (Cevir.Bos(k["fatura_tipi"])) k["fatura_tipi"] = danisan?.MetinVeyaNull("fatura_tipi") ?? "bireysel";
        if (Cevir.NullVeyaBos(k["kdv_orani"])) k["kdv_orani"] = app.SektorAyarOndalik("kdv_orani", 20m);
        var stopajli = k.Metin("fatura_tipi") == "kurumsal_stopajli";
        if (stopajli && Cevir.NullVeyaBos(k["stopaj_orani"])) k["stopaj_orani"] = app.SektorAyarOndalik("stopaj_orani", 20m);
        // Non-stopaj invoices always store a zero stopaj rate, even if one was entered.
        if (!stopajli) k["stopaj_orani"] = 0;
        var (brut, kdv, stopaj, net) = TahsilatAyristir(k.Ondalik("tutar"), k.Metin("fatura_tipi"), k.Ondalik("kdv_orani"), k.Ondalik("stopaj_orani"));
        k["brut_ucret"] = brut; k["kdv_tutari"] = kdv; k["stopaj_tutari"] = stopaj; k["net_tahsil"] = net;
        if (k.Metin("makbuz_durumu") == "kesildi")
        {
            // For issued receipts the e-SMM date may not be earlier than the payment date.
            if (!Cevir.Bos(k["esmm_tarihi"]) && !Cevir.Bos(k["tarih"]) && string.CompareOrdinal(Gun(k.Metin("esmm_tarihi")), Gun(k.Metin("tarih"))) < 0)
                throw new Hata("e-SMM tarihi tahsilat tarihinden önce olamaz.");
        }
        else k["esmm_no"] = k.Metin("makbuz_durumu") == "gerek_yok" ? k["esmm_no"] : null;
        return k;
    }

    public static void TahsilatSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Recomputes paid and remaining debt for the current and previous package of the payment.
        foreach (var paketId in new[] { k.Tam("paket_satis_id"), eski?.Tam("paket_satis_id") ?? 0L }.Where(x => x != 0).Distinct())
            PaketYenile(app, paketId);
    }
}
