/*
 * Prepares session notes and anamnesis records for saving: it fills client, author and expert,
 * runs the consent check on creation, and packs sensitive fields into encrypted form through
 * SifreliPaketle. A note becomes read-only once it is locked by hand or 72 hours after its date.
 * After that only timestamped addenda, stored encrypted in sifreli_ekler, can be appended.
 * NotlariKilitle applies the same 72-hour lock in bulk.
 */
using CY.Veri;

namespace DanisanDefteri;

public static partial class ClinicHelpers
{
    /// <summary>
    /// A note with no date, or a date that cannot be parsed, never expires.
    /// </summary>
    public static bool NotSuresiDoldu(Kayit k) =>
        !Cevir.Bos(k["tarih"]) && Cevir.Tarih(k["tarih"]) is { } t && t.AddHours(72) < Saat.Simdi;

    public static string EkSatiri(Uygulama app, string metin, long? yazarId = null)
    {
        // A positive author id is looked up by name. Otherwise the session user's full name is
        // used, or "Sistem" when there is none.
        var yazar = yazarId is > 0 ? app.KullaniciAdi(yazarId) : (app.Kimlik.Kullanici != null ? app.Kimlik.KullaniciAdSoyad : "Sistem");
        return "[" + Saat.Simdi.ToString("dd.MM.yyyy HH:mm", Inv) + " · " + yazar + "] " + metin + "\n";
    }

    public static Kayit NotOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // The client is taken from the appointment when missing. An appointment that belongs to
        // another client is rejected.
        if (!Cevir.Bos(k["randevu_id"]))
        {
            var r = app.Bul("randevu", k.Tam("randevu_id"));
            if (r != null && Cevir.Bos(k["danisan_id"])) k["danisan_id"] = r["danisan_id"];
            if (r != null && r.Tam("danisan_id") != k.Tam("danisan_id")) throw new Hata("Seçilen randevu bu danışana ait değil.");
        }
        // The addendum is not a column. It is removed here and appended, encrypted, to
        // sifreli_ekler.
        var ek = Metin(k["ek_not"]);
        k["ek_not"] = null;
        if (eski == null)
        {
            KlinikDenetle(app, k.Tam("danisan_id"), "Seans notu");
            if (Cevir.Bos(k["yazar_id"])) { var u = KullaniciId(app); k["yazar_id"] = u > 0 ? u : null; }
            if (Cevir.Bos(k["uzman_id"])) { var x = UzmanId(app, k.Tam("yazar_id")); k["uzman_id"] = x != 0 ? x : null; }
            k["kilit_tarihi"] = k.Bool("kilitli") ? Tr.Simdi() : null;
            k["goruntuleme_sayisi"] = 0;
            k = SifreliPaketle(app, "seans_notu", k, null);
            var yeniYazar = k.Tam("yazar_id");
            k["sifreli_ekler"] = ek.Length > 0 ? Sifrele(app, EkSatiri(app, ek, yeniYazar > 0 ? yeniYazar : null)) : null;
            return k;
        }
        // Only the author may edit an existing note.
        if (!YazarMi(app, eski)) throw new Hata("Seans notunu yalnızca notu yazan uzman düzenleyebilir.");
        k["yazar_id"] = eski["yazar_id"];
        // A locked or expired note keeps its encrypted content and key fields from the stored row,
        // whatever the form sends, and stays locked.
        if (eski.Bool("kilitli") || NotSuresiDoldu(eski))
        {
            foreach (var (a, _) in Sifreli["seans_notu"]) k[a] = null;
            foreach (var a in new[] { "danisan_id", "uzman_id", "randevu_id", "tarih", "format", "risk_degerlendirmesi" })
                k[a] = eski[a];
            k["sifreli"] = eski["sifreli"];
            k = SifreliIsaretle(app, "seans_notu", k);
            k["kilitli"] = 1;
            // The original lock time is kept. It is stamped now only if the note had none.
            k["kilit_tarihi"] = Cevir.Bos(eski["kilit_tarihi"]) ? Tr.Simdi() : eski["kilit_tarihi"];
        }
        else
        {
            k = SifreliPaketle(app, "seans_notu", k, eski);
            k["kilit_tarihi"] = k.Bool("kilitli") ? Tr.Simdi() : null;
        }
        if (ek.Length > 0)
        {
            var yazar = eski.Tam("yazar_id");
            // The new line is appended to the decrypted earlier addenda. If decryption yields
            // null, the log restarts from the new line.
            k["sifreli_ekler"] = Sifrele(app, (Coz(app, eski["sifreli_ekler"]) ?? string.Empty) +
                EkSatiri(app, ek, yazar > 0 ? yazar : null));
        }
        else k["sifreli_ekler"] = eski["sifreli_ekler"];
        return k;
    }

    public static void NotlariKilitle(Uygulama app)
    {
        // Locks every unlocked note dated more than 72 hours ago, matching what NotSuresiDoldu
        // checks per note.
        app.Db.Sorgu("UPDATE `seans_notu` SET `kilitli` = 1, `kilit_tarihi` = ? WHERE `kilitli` = 0 AND `tarih` < ?",
            Tr.Simdi(), Zaman(Saat.Simdi.AddHours(-72)));
    }

    public static Kayit AnamnezOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (eski == null)
        {
            KlinikDenetle(app, k.Tam("danisan_id"), "Anamnez");
            if (Cevir.Bos(k["yazar_id"])) { var u = KullaniciId(app); k["yazar_id"] = u > 0 ? u : null; }
            if (Cevir.Bos(k["uzman_id"])) { var x = UzmanId(app, k.Tam("yazar_id")); k["uzman_id"] = x != 0 ? x : null; }
            return SifreliPaketle(app, "anamnez", k, null);
        }
        k["yazar_id"] = eski["yazar_id"];
        // A non-author may save the other fields. SifreliPaketle throws only if they send new
        // encrypted-field values.
        return SifreliPaketle(app, "anamnez", k, eski, YazarMi(app, eski));
    }
}
