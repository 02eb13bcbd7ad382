/*
 * Seeds the food table once, gathers a client's diet inputs from the latest weighed measurement
 * and diet anamnesis, and turns them into basal, daily and target calories. DiyetOnce runs before
 * a plan is saved: it fixes the macro split, applies pregnancy and approval rules, and uses
 * KalemImza so the items of an approved plan stay frozen. DiyetHesapla runs on a stored plan and
 * writes per-item nutrients and per-day plan averages from the food rows. SablondanPlan scales a
 * template's items to a new calorie target. YeniVersiyon copies an approved plan into a new draft
 * and archives the old one inside one transaction.
 */
using CY.Veri;

namespace DanisanDefteri;

public static partial class ClinicHelpers
{
    /// <summary>Besin tablosu boşsa başlangıç paketini ekler.</summary>
    public static void BesinPaketiYukle(Uygulama app)
    {
        // The whole package is skipped as soon as the table holds any row, even one added by hand,
        // so running this again never creates duplicates.
        if (app.Say("besin", new Kosul()) > 0) return;
        // The deconstruction order must match the tuple fields of BesinPaketi. A zero exchange
        // weight and empty allergen or tag strings are stored as null, so "yok" foods carry no
        // exchange weight.
        foreach (var (ad, grup, olcu, olcuGram, degisim, degisimGram, kcal, protein, karb, yag, lif,
            alerjenler, etiketler) in BesinPaketi)
        {
            // Seed rows are saved silently and without an audit entry, and are marked with kaynak
            // so they can be told apart from user entries.
            app.Kaydet("besin", new Kayit
            {
                ["ad"] = ad,
                ["grup"] = grup,
                ["olcu_adi"] = olcu,
                ["olcu_gram"] = Cevir.DoubleOndalik(olcuGram),
                ["degisim_grubu"] = degisim,
                ["degisim_gram"] = degisimGram > 0 ? Cevir.DoubleOndalik(degisimGram) : null,
                ["enerji_kcal_100g"] = Cevir.DoubleOndalik(kcal),
                ["protein_g_100g"] = Cevir.DoubleOndalik(protein),
                ["karbonhidrat_g_100g"] = Cevir.DoubleOndalik(karb),
                ["yag_g_100g"] = Cevir.DoubleOndalik(yag),
                ["lif_g_100g"] = Cevir.DoubleOndalik(lif),
                ["alerjenler"] = alerjenler.Length > 0 ? alerjenler : null,
                ["etiketler"] = etiketler.Length > 0 ? etiketler : null,
                ["kaynak"] = "baslangic_paketi",
                ["aktif"] = 1,
            }, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
        }
    }

    // ── Beslenme planı ──────────────────────────────────────────────────────
    public static readonly IReadOnlyDictionary<string, double> Pal = new Dictionary<string, double>
    {
        ["sedanter"] = 1.2, ["hafif"] = 1.375, ["orta"] = 1.55, ["yuksek"] = 1.725, ["cok_yuksek"] = 1.9,
    };

    /// <summary>
    /// Labels for the same activity codes used as keys in Pal. DiyetOnce falls back to 1.375 for
    /// any activity code that Pal lacks.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Aktivite = new Dictionary<string, string>
    {
        ["sedanter"] = "Sedanter (masa başı)", ["hafif"] = "Hafif aktif (haftada 1-3 gün)",
        ["orta"] = "Orta aktif (haftada 3-5 gün)", ["yuksek"] = "Çok aktif (haftada 6-7 gün)",
        ["cok_yuksek"] = "Aşırı aktif / sporcu",
    };

    /// <summary>
    /// These codes are what appear in the food alerjenler strings. They are matched, through Coklu,
    /// against the anamnesis alerji_intolerans values.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Alerjen = new Dictionary<string, string>
    {
        ["gluten"] = "Gluten", ["laktoz"] = "Laktoz", ["yer_fistigi"] = "Yer fıstığı",
        ["kuruyemis"] = "Kuruyemiş", ["yumurta"] = "Yumurta", ["deniz_urunu"] = "Deniz ürünü", ["soya"] = "Soya",
    };

    /// <summary>
    /// An array of pairs rather than a dictionary, so the meals keep their order through the day.
    /// </summary>
    public static readonly (string Kod, string Ad)[] Ogun =
    {
        ("kahvalti", "Kahvaltı"), ("ara_1", "Ara öğün 1"), ("ogle", "Öğle"),
        ("ara_2", "Ara öğün 2"), ("aksam", "Akşam"), ("gece", "Gece"),
    };

    /// <summary>
    /// In DiyetHesapla, "her_gun" items are added to every numbered day, while g1–g7 items count
    /// only on their own day.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> GunAdlari = new Dictionary<string, string>
    {
        ["her_gun"] = "Her gün", ["g1"] = "1. gün", ["g2"] = "2. gün", ["g3"] = "3. gün",
        ["g4"] = "4. gün", ["g5"] = "5. gün", ["g6"] = "6. gün", ["g7"] = "7. gün",
    };

    /// <summary>
    /// "yok" means the food has no exchange group. DiyetHesapla then leaves its exchange count at
    /// 0.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Degisim = new Dictionary<string, string>
    {
        ["sut"] = "Süt", ["et"] = "Et", ["ekmek"] = "Ekmek", ["sebze"] = "Sebze", ["meyve"] = "Meyve",
        ["yag"] = "Yağ", ["yok"] = "Değişim yok",
    };

    /// <summary>
    /// Either status counts as approved: the items are locked, the plan cannot return to taslak,
    /// and YeniVersiyon accepts only these.
    /// </summary>
    public static readonly string[] OnayliPlan = { "onayli", "yayinlandi" };

    /// <summary>
    /// Inputs for the calorie formulas and the safety checks. The defaults (kadin, hafif, yok)
    /// apply whenever DiyetParametresi finds no value.
    /// </summary>
    public sealed class DiyetParametre
    {
        public Kayit Danisan { get; init; } = new();
        public Kayit? Olcum { get; init; }
        public Kayit? Anamnez { get; init; }
        /// <summary>
        /// Null when the client has no measurement with a weight. Bmh then returns null for the
        /// formula-based methods.
        /// </summary>
        public double? Kilo { get; init; }
        /// <summary>
        /// May come from an older measurement through SonBoy when the latest weighed one has no
        /// height.
        /// </summary>
        public double? Boy { get; init; }
        public int? Yas { get; init; }
        public string Cinsiyet { get; init; } = "kadin";
        public string Aktivite { get; init; } = "hafif";
        public double? CihazBmh { get; init; }
        public List<string> Alerjiler { get; init; } = new();
        public string Gebelik { get; init; } = "yok";
        public double? HedefKilo { get; init; }
    }

    /// <summary>
    /// Absolute amounts for one plan item (grams, or kcal for energy), already scaled from the
    /// per-100 g values by the item's gram weight.
    /// </summary>
    sealed record BesinDegeri(double Kcal, double Protein, double Karbonhidrat, double Yag, double Lif);

    /// <summary>Danışanın son ölçüm, anamnez ve doğum tarihinden diyet parametrelerini toplar.</summary>
    public static DiyetParametre DiyetParametresi(Uygulama app, long danisanId)
    {
        // A missing client yields an empty record, so age becomes null and sex falls back to
        // "kadin".
        var d = app.Bul("danisan", danisanId) ?? new Kayit();
        // Takes the newest measurement that has a weight. Rows on the same date are ordered by id,
        // so the last one entered wins.
        var olcum = app.Db.Satir("SELECT * FROM `olcum` WHERE `danisan_id` = ? AND `kilo_kg` IS NOT NULL ORDER BY `tarih` DESC, `id` DESC LIMIT 1", danisanId);
        // Only anamnesis rows of type 'diyet' feed the activity, allergy, pregnancy and
        // goal-weight values.
        var an = app.Db.Satir("SELECT * FROM `anamnez` WHERE `danisan_id` = ? AND `tur` = 'diyet' ORDER BY `tarih` DESC, `id` DESC LIMIT 1", danisanId);
        // Any sex value other than "erkek" is treated as "kadin". The device BMR is used only when
        // the chosen measurement row carries one.
        return new DiyetParametre
        {
            Danisan = d,
            Olcum = olcum,
            Anamnez = an,
            Kilo = olcum != null ? Cevir.Double(olcum["kilo_kg"]) : null,
            Boy = olcum != null && !Cevir.Bos(olcum["boy_cm"]) ? Cevir.Double(olcum["boy_cm"]) : SonBoy(app, danisanId),
            Yas = Yas(d["dogum_tarihi"]),
            Cinsiyet = d.MetinVeyaNull("cinsiyet") == "erkek" ? "erkek" : "kadin",
            CihazBmh = olcum != null && !Cevir.Bos(olcum["cihaz_bmh_kcal"]) ? Cevir.Double(olcum["cihaz_bmh_kcal"]) : null,
            Aktivite = an?.MetinVeyaNull("fiziksel_aktivite") ?? "hafif",
            Alerjiler = Coklu(an?["alerji_intolerans"]),
            Gebelik = an?.MetinVeyaNull("gebelik_emzirme") ?? "yok",
            HedefKilo = an == null || Cevir.Bos(an["hedef_kilo"]) ? null : Cevir.Double(an["hedef_kilo"]),
        };
    }

    /// <summary>BMH (kcal/gün) — mifflin | harris | cihaz.</summary>
    public static double? Bmh(string formul, DiyetParametre prm)
    {
        // The device method never falls back to a formula. It returns null unless the stored
        // device value is positive.
        if (formul == "cihaz") return prm.CihazBmh is > 0 ? prm.CihazBmh : null;
        // Zero or missing weight or height, or an unknown age, makes the BMR null. DiyetOnce then
        // stores null BMR and TDEE.
        if (prm.Kilo is null or 0 || prm.Boy is null or 0 || prm.Yas == null) return null;
        var kilo = prm.Kilo.Value;
        var boy = prm.Boy.Value;
        var yas = prm.Yas.Value;
        var erkek = prm.Cinsiyet == "erkek";
        // Example: a man of 80 kg, 180 cm and 40 years gives 66.47 + 1100 + 900.54 − 270.2 =
        // 1796.81 kcal.
        if (formul == "harris")
            return erkek ? 66.47 + 13.75 * kilo + 5.003 * boy - 6.755 * yas
                         : 655.1 + 9.563 * kilo + 1.85 * boy - 4.676 * yas;
        // Default formula. Example: a woman of 70 kg, 165 cm and 30 years gives 700 + 1031.25 −
        // 150 − 161 = 1420.25 kcal.
        return 10 * kilo + 6.25 * boy - 5 * yas + (erkek ? 5 : -161);
    }

    /// <summary>Hedef kalori: TDEE + haftalık hedef kilo değişiminin günlük karşılığı (7700 kcal ≈ 1 kg), 50'ye yuvarlanır.</summary>
    public static int HedefKcal(double tdee, double haftalikKg) =>
        (int)(Yuvarla((tdee + haftalikKg * 7700.0 / 7.0) / 50.0, 0) * 50);

    /// <summary>Planın yanına yazılacak güvenlik uyarıları (onayda gerekçe ister).</summary>
    public static (string? Uyari, List<string> Alerjenler) DiyetUyarilari(Uygulama app, Kayit p, IEnumerable<Kayit> kalemler)
    {
        // Returns at most one calorie message plus a list of food names that match the client's
        // allergies.
        string? uyari = null;
        var alerjenler = new List<string>();
        // Template plans have no client, so they never produce warnings.
        if (Cevir.Bos(p["danisan_id"])) return (uyari, alerjenler);
        // Sex and allergies are read fresh from the client's records, not from the plan row.
        var prm = DiyetParametresi(app, p.Tam("danisan_id"));
        // Reads the target and BMR already placed on p by DiyetOnce before approval.
        var hedef = p.Ondalik("hedef_kcal");
        var bmh = p.Ondalik("bmh_kcal");
        // The lower calorie limit is 1500 for men and 1200 for women.
        var altSinir = prm.Cinsiyet == "erkek" ? 1500 : 1200;
        // Being below BMR takes priority. Example: a woman with target 1100 and BMR 1000 gets the
        // 1200-limit message, while target 1300 with BMR 1400 gets the BMR message.
        if (hedef > 0 && bmh > 0 && hedef < bmh)
            uyari = $"Hedef kalori ({Tr.SayiBicim(hedef, 0)} kcal) bazal metabolizma hızının ({Tr.SayiBicim(bmh, 0)} kcal) altında.";
        else if (hedef > 0 && hedef < altSinir)
            uyari = $"Hedef kalori ({Tr.SayiBicim(hedef, 0)} kcal) {(prm.Cinsiyet == "erkek" ? "erkeklerde" : "kadınlarda")} önerilen alt sınırın ({altSinir.ToString(Inv)} kcal) altında.";

        // With no recorded allergies the item scan, and its food lookups, are skipped.
        if (prm.Alerjiler.Count > 0)
        {
            // Keyed by food id, so a food used in several items is named only once.
            var bulunan = new Dictionary<long, string>();
            foreach (var k in kalemler)
            {
                // Items without a food id, or whose food row is gone, are ignored.
                var b = !Cevir.Bos(k["besin_id"]) ? app.Bul("besin", k.Tam("besin_id")) : null;
                if (b != null && Coklu(b["alerjenler"]).Intersect(prm.Alerjiler).Any())
                    bulunan[b.Id] = b.Metin("ad");
            }
            alerjenler = bulunan.Values.ToList();
        }
        return (uyari, alerjenler);
    }

    /// <summary>Kalemlerin sıradan bağımsız imzası; onaylı planın kalemlerinin değişip değişmediği bununla denetlenir.</summary>
    public static string KalemImza(IEnumerable<Kayit> kalemler) => string.Join(";",
        kalemler.Select(k => string.Join("|", k.Metin("gun"), k.Metin("ogun"), k.Metin("alternatif"),
            k.Tam("besin_id").ToString(Inv), Yuvarla(k.Ondalik("miktar"), 2).ToString("0.00", Inv)))
            .OrderBy(x => x, StringComparer.Ordinal));

    /// <summary>
    /// Pre-save hook for diyet_plani. It may change fields on p and throws Hata on any rule
    /// violation. A null kalemler means the items are not part of this save.
    /// </summary>
    public static Kayit DiyetOnce(Kayit p, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // A template has no client and must have a name. Every other plan must have a client.
        var sablon = p.Bool("sablon_mu");
        if (sablon)
        {
            p["danisan_id"] = null;
            if (Metin(p["sablon_adi"]).Length == 0) throw new Hata("Şablon planda şablon adı zorunludur.");
        }
        else if (Cevir.Bos(p["danisan_id"])) throw new Hata("Danışan seçin (yalnızca şablon planlarda danışan boş bırakılır).");
        // The consent check runs only when a client plan is first created.
        if (eski == null && !sablon) KlinikDenetle(app, p.Tam("danisan_id"), "Diyet planı");
        // If no expert is given, the logged-in user's expert profile is used. If that lookup
        // returns 0, the client's responsible expert is used instead.
        if (Cevir.Bos(p["uzman_id"]))
        {
            var d = !sablon ? app.Bul("danisan", p.Tam("danisan_id")) : null;
            p["uzman_id"] = UzmanId(app) is 0 ? d?["sorumlu_uzman_id"] : UzmanId(app);
        }
        // Protein+karbonhidrat en fazla %90 olabilir; yağ oranı kalandan hesaplanır.
        var makro = p.Ondalik("protein_yuzde") + p.Ondalik("karbonhidrat_yuzde");
        // Example: protein 20 plus carbohydrate 50 gives 70, so fat becomes 30. A split of 55 plus
        // 40 (95) is rejected.
        if (makro > 90) throw new Hata($"Protein + karbonhidrat oranı en fazla %90 olabilir (şu an %{Tr.SayiKisa(makro, 4)}); yağ oranı kalan kısımdan hesaplanır.");
        p["yag_yuzde"] = 100 - makro;
        // Calorie fields are derived only for client plans. Templates keep whatever target was
        // entered.
        if (!sablon)
        {
            var prm = DiyetParametresi(app, p.Tam("danisan_id"));
            // Any pregnancy or breastfeeding value other than "yok" blocks a weight-loss plan.
            if (prm.Gebelik != "yok" && p.Metin("plan_turu") == "kilo_verme")
                throw new Hata("Gebelik / emzirme döneminde kilo verme planı seçilemez; \"Gebelik / emzirme\" plan türünü kullanın.");
            // PAL is filled only when empty, so a value entered by hand is kept.
            if (Cevir.Bos(p["pal"])) p["pal"] = Cevir.DoubleOndalik(Pal.TryGetValue(prm.Aktivite, out var pal) ? pal : 1.375);
            var bmh = Bmh(p.MetinVeyaNull("bmh_formulu") ?? "mifflin", prm);
            // TDEE multiplies the unrounded BMR. Example: 1420.25 × 1.375 = 1952.84, stored as
            // 1953, while BMR is stored as 1420.
            p["bmh_kcal"] = bmh is > 0 ? (long)Yuvarla(bmh.Value, 0) : null;
            p["tdee_kcal"] = bmh is > 0 ? (long)Yuvarla(bmh.Value * Cevir.Double(p["pal"]), 0) : null;
            // A target entered by hand is never overwritten. Example: TDEE 1953 with −0.5 kg per
            // week gives 1953 − 550 = 1403, then 1403/50 rounds to 28, so the target is 1400.
            if (Cevir.Bos(p["hedef_kcal"]) && !Cevir.Bos(p["tdee_kcal"]))
                p["hedef_kcal"] = HedefKcal(Cevir.Double(p["tdee_kcal"]), Cevir.Double(p["haftalik_hedef_kg"]));
        }
        // Reached for templates without a target, and for clients missing weight, height or birth
        // date.
        if (Cevir.Bos(p["hedef_kcal"])) throw new Hata("Hedef kalori hesaplanamadı (danışanın kilo/boy ölçümü ya da doğum tarihi eksik); hedef kaloriyi elle yazın.");
        if (Cevir.Bos(p["versiyon"])) p["versiyon"] = 1;
        var durum = p.Metin("durum");
        // onaylanacak covers any save that sets an approved status. zatenOnayli holds only when
        // the stored row was approved already.
        var onaylanacak = OnayliPlan.Contains(durum);
        var zatenOnayli = eski != null && OnayliPlan.Contains(eski.Metin("durum"));
        if (zatenOnayli)
        {
            // Compares order-independent signatures of gun, ogun, alternatif, food id and quantity
            // rounded to two decimals. Reordering items therefore passes, but any change in
            // content fails.
            if (kalemler != null && KalemImza(kalemler) != KalemImza(app.Kalemler("diyet_plani", eski!.Id)))
                throw new Hata("Onaylanmış planın kalemleri değiştirilemez. Diyet hazırlama ekranından \"Yeni versiyon\" oluşturun.");
            // An approved plan can still move to other statuses, such as arsiv, but not back to
            // draft.
            if (durum == "taslak") throw new Hata("Onaylanmış plan taslağa döndürülemez; yeni versiyon oluşturun.");
        }
        // The approval checks run only on the transition into an approved status, not on later
        // saves of an already approved plan.
        if (onaylanacak && !zatenOnayli)
        {
            // Checks the submitted items if there are any, otherwise the stored ones. A new plan
            // saved with no items cannot be approved.
            var son = kalemler ?? (eski != null ? app.Kalemler("diyet_plani", eski.Id) : new List<Kayit>());
            if (son.Count == 0) throw new Hata("Kalemi olmayan plan onaylanamaz.");
            var (uyari, alerjenler) = DiyetUyarilari(app, p, son);
            // A calorie warning needs both the checkbox and a non-empty reason.
            if (uyari != null && (!p.Bool("gerekceli_onay") || Metin(p["onay_gerekcesi"]).Length == 0))
                throw new Hata(uyari + " Onaylamak için \"Gerekçeli onay\" kutusunu işaretleyip gerekçeyi yazın.");
            if (alerjenler.Count > 0 && !p.Bool("alerji_onay"))
                throw new Hata("Planda danışanın alerji / intoleransına uyan besin var: " + string.Join(", ", alerjenler) +
                    ". Kontrol edip \"Alerji uyarısını gördüm\" kutusunu işaretleyin.");
            // Records who approved and when. With no logged-in user the approver is null.
            var kullanici = KullaniciId(app);
            p["onaylayan_id"] = kullanici > 0 ? kullanici : null;
            p["onay_tarihi"] = Tr.Simdi();
        }
        return p;
    }

    /// <summary>
    /// Recomputes item values and plan averages from stored rows. An unknown plan id returns
    /// without doing anything.
    /// </summary>
    public static void DiyetHesapla(Uygulama app, long planId)
    {
        var plan = app.Db.Satir("SELECT * FROM `diyet_plani` WHERE `id` = ?", planId);
        if (plan == null) return;
        // Template plans have no client, so no item is flagged for allergy.
        var alerjiler = !Cevir.Bos(plan["danisan_id"]) ? DiyetParametresi(app, plan.Tam("danisan_id")).Alerjiler : new List<string>();
        var besinler = new List<(string Gun, BesinDegeri D)>();
        var bulunan = new Dictionary<long, string>();
        foreach (var k in app.Kalemler("diyet_plani", planId))
        {
            // Items without a food are neither updated nor counted in the totals.
            var b = !Cevir.Bos(k["besin_id"]) ? app.Bul("besin", k.Tam("besin_id")) : null;
            if (b == null) continue;
            // Grams per unit come from the item override, then the food's default, else 1, in
            // which case miktar is read directly as grams. Example: 2 slices of 25 g give 50 g.
            var olcu = !Cevir.Bos(k["olcu_gram"]) ? Cevir.Double(k["olcu_gram"]) : (!Cevir.Bos(b["olcu_gram"]) ? Cevir.Double(b["olcu_gram"]) : 1.0);
            var gram = Cevir.Double(k["miktar"]) * olcu;
            // Only energy per 100 g can be overridden per item. The macros always come from the
            // food row. Example: 50 g at 247 kcal/100 g gives 123.5 kcal.
            var kcal100 = !Cevir.Bos(k["kcal_100"]) ? Cevir.Double(k["kcal_100"]) : Cevir.Double(b["enerji_kcal_100g"]);
            var deger = new BesinDegeri(
                gram * kcal100 / 100,
                gram * Cevir.Double(b["protein_g_100g"]) / 100,
                gram * Cevir.Double(b["karbonhidrat_g_100g"]) / 100,
                gram * Cevir.Double(b["yag_g_100g"]) / 100,
                gram * Cevir.Double(b["lif_g_100g"]) / 100);
            // Exchange count is grams divided by the group's exchange weight. Example: 50 g of
            // bread with a 25 g exchange gives 2.
            var degisim = (b.MetinVeyaNull("degisim_grubu") ?? "yok") != "yok" && Cevir.Double(b["degisim_gram"]) > 0
                ? gram / Cevir.Double(b["degisim_gram"]) : 0;
            var alerjeni = alerjiler.Count > 0 && Coklu(b["alerjenler"]).Intersect(alerjiler).Any() ? 1 : 0;
            if (alerjeni == 1) bulunan[b.Id] = b.Metin("ad");
            // Writes back the resolved measure and energy values, so later edits see them as item
            // overrides.
            app.Db.Guncelle("diyet_kalem", new Kayit
            {
                ["olcu_adi"] = Metin(k["olcu_adi"]).Length > 0 ? k["olcu_adi"] : b["olcu_adi"],
                ["olcu_gram"] = Cevir.DoubleOndalik(olcu),
                ["kcal_100"] = Cevir.DoubleOndalik(kcal100),
                ["gram"] = Cevir.DoubleOndalik(Yuvarla(gram, 1)),
                ["kcal"] = (long)Yuvarla(deger.Kcal, 0),
                ["protein_g"] = Cevir.DoubleOndalik(Yuvarla(deger.Protein, 1)),
                ["karbonhidrat_g"] = Cevir.DoubleOndalik(Yuvarla(deger.Karbonhidrat, 1)),
                ["yag_g"] = Cevir.DoubleOndalik(Yuvarla(deger.Yag, 1)),
                ["lif_g"] = Cevir.DoubleOndalik(Yuvarla(deger.Lif, 1)),
                ["degisim_sayisi"] = Cevir.DoubleOndalik(Yuvarla(degisim, 1)),
                ["alerji"] = alerjeni,
            }, k.Id);
            // Only the main choice (empty or "a") enters the plan totals. Alternatives get item
            // values but do not add up.
            if (k.Metin("alternatif") is "" or "a")
                besinler.Add((k.MetinVeyaNull("gun") ?? "her_gun", deger));
        }

        // If no numbered day exists, the plan counts as a single "her_gun" day.
        var gunler = besinler.Select(x => x.Gun).Where(g => g != "her_gun").Distinct().ToList();
        if (gunler.Count == 0) gunler.Add("her_gun");
        double kcal = 0, pro = 0, kar = 0, yag = 0, lif = 0;
        // Every-day items are added to each numbered day. Example: 1200 kcal every day plus 300 on
        // g1 and 500 on g2 gives (1500 + 1700) / 2 = 1600 kcal per day.
        foreach (var g in gunler)
            foreach (var x in besinler.Where(x => x.Gun == "her_gun" || x.Gun == g))
            {
                kcal += x.D.Kcal; pro += x.D.Protein; kar += x.D.Karbonhidrat; yag += x.D.Yag; lif += x.D.Lif;
            }
        var n = gunler.Count;
        var gunlukKcal = kcal / n;
        var hedef = Cevir.Double(plan["hedef_kcal"]);

        // Deviation is relative to the target. Example: a daily 1600 against a target of 1500
        // gives +6.7 %. It stays null without a target or with no calories.
        app.Db.Guncelle("diyet_plani", new Kayit
        {
            ["gun_sayisi"] = n,
            ["gunluk_ort_kcal"] = (long)Yuvarla(gunlukKcal, 0),
            ["ort_protein_g"] = Cevir.DoubleOndalik(Yuvarla(pro / n, 1)),
            ["ort_karbonhidrat_g"] = Cevir.DoubleOndalik(Yuvarla(kar / n, 1)),
            ["ort_yag_g"] = Cevir.DoubleOndalik(Yuvarla(yag / n, 1)),
            ["ort_lif_g"] = Cevir.DoubleOndalik(Yuvarla(lif / n, 1)),
            ["sapma_yuzde"] = hedef > 0 && gunlukKcal > 0 ? Cevir.DoubleOndalik(Yuvarla((gunlukKcal - hedef) / hedef * 100, 1)) : null,
            ["alerji_uyarisi"] = bulunan.Count > 0 ? string.Join(", ", bulunan.Values) : null,
        }, planId);
    }

    /// <summary>
    /// Rounds to the nearest half unit, with a minimum of 0.5. Example: 1.3 becomes 1.5, and 0.2
    /// rounds to 0 and is raised to 0.5.
    /// </summary>
    public static double YarimYuvarla(double x) => Math.Max(0.5, Yuvarla(x / 0.5, 0) * 0.5);

    /// <summary>
    /// Builds a new draft plan from a template, with fields from ust applied over the template's
    /// own settings.
    /// </summary>
    public static long SablondanPlan(Uygulama app, long sablonId, Kayit ust)
    {
        var s = app.Bul("diyet_plani", sablonId);
        // Rejects ids that belong to a non-template plan as well as missing ids.
        if (s == null || !s.Bool("sablon_mu")) throw new Hata("Şablon plan bulunamadı.");
        var hedef = Cevir.Double(ust["hedef_kcal"]);
        var temel = Cevir.Double(s["gunluk_ort_kcal"]);
        // Example: a template averaging 2000 kcal with a 1500 target scales every quantity by
        // 0.75. Without a target or stored average the ratio stays 1.
        var oran = hedef > 0 && temel > 0 ? hedef / temel : 1; // şablon günlüğü hedefe ölçekle
        var kalemler = new List<Kayit>();
        foreach (var k in app.Kalemler("diyet_plani", sablonId))
        {
            var miktar = YarimYuvarla(Cevir.Double(k["miktar"]) * oran);
            // Counted items (at most 10 g per unit and a measure name containing "adet") are
            // rounded to whole pieces, with a minimum of 1. Example: 3 × 0.75 = 2.25 gives 2.
            if (Cevir.Double(k["olcu_gram"]) <= 10 && Tr.TrKucuk(k.Metin("olcu_adi")).Contains("adet", StringComparison.Ordinal))
                miktar = Math.Max(1, Yuvarla(Cevir.Double(k["miktar"]) * oran, 0));
            // Only input columns are copied. Computed nutrient columns are left for DiyetHesapla
            // to fill.
            kalemler.Add(new Kayit
            {
                ["gun"] = k["gun"], ["ogun"] = k["ogun"], ["alternatif"] = k["alternatif"],
                ["besin_id"] = k["besin_id"], ["miktar"] = Cevir.DoubleOndalik(miktar),
                ["olcu_gram"] = k["olcu_gram"], ["kcal_100"] = k["kcal_100"],
            });
        }
        var veri = new Kayit();
        foreach (var a in new[] { "plan_turu", "yontem", "protein_yuzde", "karbonhidrat_yuzde", "yag_yuzde", "su_hedefi_litre", "genel_oneriler" })
            if (s.ContainsKey(a)) veri[a] = s[a];
        // Caller fields override template fields, and the fixed fields on the next line override
        // both.
        veri.Birlestir(ust);
        veri.Birlestir(new Kayit { ["kaynak_sablon_id"] = sablonId, ["sablon_mu"] = 0, ["sablon_adi"] = null, ["durum"] = "taslak", ["versiyon"] = 1 });
        return app.Kaydet("diyet_plani", veri, null, kalemler, null);
    }

    public static long YeniVersiyon(Uygulama app, long planId)
    {
        var eski = app.Bul("diyet_plani", planId);
        // Drafts are edited in place, so only approved plans get a new version.
        if (eski == null || !OnayliPlan.Contains(eski.Metin("durum")))
            throw new Hata("Yalnızca onaylanmış planın yeni versiyonu açılır; taslak plan doğrudan düzenlenebilir.");
        var veri = new Kayit();
        // Copies only the inputs. Computed BMR, TDEE, totals and approval stamps are not carried
        // over.
        foreach (var a in new[] { "danisan_id", "uzman_id", "baslangic", "kontrol_tarihi", "bitis", "plan_turu",
            "yontem", "bmh_formulu", "pal", "haftalik_hedef_kg", "hedef_kcal", "protein_yuzde", "karbonhidrat_yuzde",
            "yag_yuzde", "su_hedefi_litre", "sablon_mu", "sablon_adi", "kaynak_sablon_id", "genel_oneriler" })
            if (eski.ContainsKey(a)) veri[a] = eski[a];
        veri["durum"] = "taslak";
        // The version increases from the old one, and onceki_plan_id links the chain back to it.
        veri["versiyon"] = eski.Tam("versiyon") + 1;
        veri["onceki_plan_id"] = planId;
        // Item copies keep only the input columns, without ids or computed values.
        var kalemler = app.Kalemler("diyet_plani", planId).Select(k =>
        {
            var kopya = new Kayit();
            foreach (var a in new[] { "gun", "ogun", "alternatif", "besin_id", "miktar", "olcu_gram", "kcal_100" })
                if (k.ContainsKey(a)) kopya[a] = k[a];
            return kopya;
        }).ToList();
        // Saving the new draft and archiving the old plan happen in one transaction, so either
        // both take effect or neither does.
        return app.Db.Islem(() =>
        {
            var yeniId = app.Kaydet("diyet_plani", veri, null, kalemler, null);
            app.Kaydet("diyet_plani", new Kayit { ["durum"] = "arsiv" }, planId, null, null);
            return yeniId;
        });
    }
}
