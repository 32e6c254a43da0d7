/*
 * Connects the restaurant to the food platform's seller integration HTTP API. It polls changed
 * packages and turns them into incoming order drafts, pushes order state changes (accept, ready,
 * shipped, delivered, unsupplied), opens or closes restaurants, and reads menus and switches
 * products on sale or off. Each call builds a request with Istek against the base address from
 * Taban and sends it through GonderAsync, which turns error statuses, timeouts and connection
 * failures into UygulamaHatasi with user-facing text. Parsing lives in static methods with no
 * network access, built on lenient field readers that return null instead of throwing. Product ids
 * move between MenuGetirAsync and UrunDurumuAyarlaAsync as "storeId:productId".
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Online;
using PrileNix.Domain.Ortak;

namespace PrileNix.Infrastructure;

/// <summary>
/// Trendyol Yemek Satıcı Entegrasyon API'si istemcisi: paket işlemleri, restoran açık/kapalı
/// durumu ve menü ürünlerinin satış durumu.
/// Bilgiler: Satıcı ID (sellerId), API Key = Username, API Secret = Password.
/// </summary>
public sealed class TrendyolYemekIstemcisi : IOnlinePlatformIstemcisi
{
    /// <summary>
    /// One static client is shared by every instance and call. When its 30-second timeout runs out,
    /// the send throws TaskCanceledException, and GonderAsync turns that into the "did not answer
    /// in time" message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    public OnlinePlatform Platform => OnlinePlatform.TrendyolYemek;

    // RelayAdresi doluysa istekler oraya gider (bu makinedeki deneme sunucusu); boşsa Trendyol'un adresleri.
    private static string Taban(PlatformAyari a) =>
        !string.IsNullOrWhiteSpace(a.RelayAdresi) ? a.RelayAdresi.Trim().TrimEnd('/') + "/" :
        a.TestOrtami ? "https://stageapi.tgoapis.com/integrator/" : "https://api.tgoapis.com/integrator/";

    /// <summary>
    /// Package endpoint shared by polling and every order action. For example, seller "123" gives
    /// the base plus "order/meal/suppliers/123/packages", and the action methods add "/picked",
    /// "/invoiced" or "/{id}/manual-shipped".
    /// </summary>
    private static string SiparisYolu(PlatformAyari a) =>
        Taban(a) + "order/meal/suppliers/" + a.SaticiId + "/packages";

    /// <summary>
    /// Credentials are sent as HTTP Basic: "ApiKey:ApiSecret" is encoded as ASCII and then Base64.
    /// TryAddWithoutValidation keeps the agent headers and the operator e-mail from being rejected
    /// by header format checks. A body is attached only when given, as UTF-8 JSON. The caller owns
    /// the message and disposes it, which every caller does with using.
    /// </summary>
    private static HttpRequestMessage Istek(HttpMethod yontem, string url, PlatformAyari a, string? govde = null)
    {
        var m = new HttpRequestMessage(yontem, url);
        var kimlik = Convert.ToBase64String(Encoding.ASCII.GetBytes(a.ApiKey + ":" + a.ApiSecret));
        m.Headers.Authorization = new AuthenticationHeaderValue("Basic", kimlik);
        m.Headers.TryAddWithoutValidation("User-Agent", a.SaticiId + " - SelfIntegration");
        m.Headers.TryAddWithoutValidation("x-agentname", "SelfIntegration");
        m.Headers.TryAddWithoutValidation("x-executor-user", a.IslemYapanEposta);
        if (govde is not null) m.Content = new StringContent(govde, Encoding.UTF8, "application/json");
        return m;
    }

    /// <summary>
    /// Returns the raw response body on success. The body is read before the status check so that
    /// HataMetni can quote it in the fallback message.
    /// </summary>
    private static async Task<string> GonderAsync(HttpRequestMessage istek, CancellationToken ct)
    {
        // The filter on the TaskCanceledException handler means that only the client's own timeout
        // is rewritten; a cancellation asked for through ct passes through unchanged.
        // Network-level failures (HttpRequestException) become a connectivity message.
        try
        {
            using var yanit = await Http.SendAsync(istek, ct);
            var govde = await yanit.Content.ReadAsStringAsync(ct);
            if (!yanit.IsSuccessStatusCode)
                throw new UygulamaHatasi(HataMetni((int)yanit.StatusCode, govde));
            return govde;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new UygulamaHatasi("Trendyol Yemek zamanında yanıt vermedi. Biraz sonra tekrar deneyin.");
        }
        catch (HttpRequestException)
        {
            throw new UygulamaHatasi("Trendyol Yemek'e ulaşılamadı. İnternet bağlantısını kontrol edin.");
        }
    }

    /// <summary>Hata kodu → kullanıcıya gösterilecek açıklama.</summary>
    public static string HataMetni(int kod, string? govde)
    {
        // The response body is used only by the fallback branch, and it is cut to 180 characters
        // plus an ellipsis. Because 503 is listed before ">= 500", 503 gets its own text and 500
        // or 502 get the generic one. For example, 400 with body "bad" gives "Trendyol isteği
        // reddetti (400). bad". With an empty body, Trim removes the trailing space.
        var ham = (govde ?? "").Trim();
        if (ham.Length > 180) ham = ham[..180] + "…";
        var neden = kod switch
        {
            401 => "Satıcı ID, API Key veya API Secret hatalı (401). Satıcı Paneli > Hesap Bilgilerim > " +
                   "Entegrasyon Bilgileri'ndeki değerleri kontrol edin.",
            403 => "Trendyol erişimi reddetti (403): bu paket başka bir satıcıya ait olabilir ya da " +
                   "istek engellendi.",
            404 => "Trendyol bu kaydı bulamadı (404). Sipariş ya da mağaza kodunu kontrol edin.",
            409 => "Sipariş şu anki durumunda bu işleme uygun değil (platform 409 döndü). " +
                "Listeyi yenileyip durumunu kontrol edin.",
            429 => "Trendyol çok sık istek yapıldığı için bekletiyor (429). Birkaç saniye sonra tekrar deneyin.",
            503 => "Trendyol erişilemiyor (503). Test ortamında bu hata IP izni olmadığında da çıkar.",
            >= 500 => "Trendyol şu an geçici bir hata veriyor. Birkaç dakika sonra tekrar deneyin.",
            _ => $"Trendyol isteği reddetti ({kod}). {ham}".Trim(),
        };
        return neden;
    }

    /// <summary>Son değişenleri getirir. Sayfalar bitene kadar gider (en çok 20 sayfa / 1000 paket).</summary>
    public async Task<IReadOnlyList<OnlineGelenSiparis>> SiparisleriGetirAsync(
        PlatformAyari ayar, DateTimeOffset baslangic, CancellationToken ct = default)
    {
        // toplamSayfa starts at 1 so that page 0 is always fetched. After that, each response's
        // totalPages decides whether to go on, with a hard stop at 20 pages of 50, which is 1000
        // packages. Example: totalPages 3 fetches pages 0, 1 and 2. totalPages 0 stops after the
        // first page.
        var sonuc = new List<OnlineGelenSiparis>();
        var toplamSayfa = 1;
        int sayfa = 0;
        while (sayfa < toplamSayfa && sayfa < 20)
        {
            // storeId yalnız ayarda doluysa gönderilir.
            var url = $"{SiparisYolu(ayar)}?packageModificationStartDate={baslangic.ToUnixTimeMilliseconds()}" +
                      $"&page={sayfa}&size=50";
            if (!string.IsNullOrWhiteSpace(ayar.MagazaId))
                url += "&storeId=" + ayar.MagazaId;
            using var istek = Istek(HttpMethod.Get, url, ayar);
            var json = await GonderAsync(istek, ct);
            // Each page's packages are added in order. The page count from the latest page
            // replaces the earlier value.
            var (paketler, toplam) = SayfayiOku(json);
            sonuc.AddRange(paketler);
            toplamSayfa = toplam;
            sayfa++;
        }
        return sonuc;
    }

    /// <summary>Bir sayfayı çözümler: (paketler, toplam sayfa). Sınanabilir.</summary>
    public static (IReadOnlyList<OnlineGelenSiparis> Paketler, int ToplamSayfa) SayfayiOku(string json)
    {
        // JSON that cannot be parsed becomes a user-facing error. A document that parses is
        // disposed by the using block below, after the elements have been copied into records.
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { throw new UygulamaHatasi("Trendyol beklenmeyen bir yanıt verdi (okunamadı)."); }
        using (doc)
        {
            var kok = doc.RootElement;
            var liste = new List<OnlineGelenSiparis>();
            // Packages are read only from a "content" array on an object root. Any other shape
            // gives an empty page instead of an error.
            if (kok.ValueKind == JsonValueKind.Object
                && kok.TryGetProperty("content", out var content)
                && content.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in content.EnumerateArray())
                {
                    // PaketiCevir returns null for packages without an id, and those are skipped.
                    var o = PaketiCevir(p);
                    if (o is not null) liste.Add(o);
                }
            }
            // A missing totalPages, or a root that is not an object, counts as one page, so the
            // caller's loop ends.
            var toplam = kok.ValueKind == JsonValueKind.Object ? Sayi(kok, "totalPages") ?? 1 : 1;
            return (liste, (int)toplam);
        }
    }

    /// <summary>Trendyol paketi → gelen sipariş taslağı. Sınanabilir; ağ YOK.</summary>
    public static OnlineGelenSiparis? PaketiCevir(JsonElement p)
    {
        // The package id is required. Metin also accepts a numeric id and returns its raw number
        // text.
        var id = Metin(p, "id");
        if (string.IsNullOrWhiteSpace(id)) return null;

        // ---- Müşteri ----
        var ad = "Müşteri";
        if (p.TryGetProperty("customer", out var musteri) && musteri.ValueKind == JsonValueKind.Object)
        {
            // First and last name are joined, skipping blanks. If both are missing, the result is
            // "", which is why the constructor call below checks again and falls back to
            // "Müşteri".
            ad = string.Join(" ", new[] { Metin(musteri, "firstName"), Metin(musteri, "lastName") }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        // ---- Adres ----
        // Adres yalnız mağaza kuryeli paketlerde (deliveryType STORE, gel-al değil) alınır.
        var h = p.TryGetProperty("address", out var adres) && adres.ValueKind == JsonValueKind.Object
            ? adres : default;
        // Only an explicit true counts as store pickup; a missing flag counts as not pickup. When
        // there is no address object, h is a default element, on which Metin returns null for
        // every field.
        var gel = Mantik(p, "storePickupSelected");
        var magazaPaket = string.Equals(Metin(p, "deliveryType"), "STORE", StringComparison.OrdinalIgnoreCase)
                          && gel != true;
        string? teslimatAdresi = null;
        string? musteriTel = null;
        if (magazaPaket)
        {
            // Address parts are joined with ", ", leaving out blanks and any part containing "TGO
            // Yemek". For example, address1 "Main St 5", district "Center" and city "X" give "Main
            // St 5, Center, X".
            teslimatAdresi = string.Join(", ", new[] { Metin(h, "address1"), Metin(h, "address2"),
                    Metin(h, "neighborhood"), Metin(h, "district"), Metin(h, "city") }
                .Where(x => !string.IsNullOrWhiteSpace(x) && !x.Contains("TGO Yemek", StringComparison.OrdinalIgnoreCase)));
            // An address with no usable part is stored as null rather than an empty string.
            if (teslimatAdresi.Length == 0) teslimatAdresi = null;
            musteriTel = Metin(h, "phone");
        }

        // ---- Durum ----
        var durum = Metin(p, "packageStatus");

        // ---- Zamanlar ----
        var gelis = Zaman(p, "packageCreationDate") ?? DateTimeOffset.UtcNow;
        // Modification time falls back to lastModifiedDate and then to the creation time. Creation
        // time itself falls back to the current UTC time, so both values are always set.
        var guncelleme = Zaman(p, "packageModificationDate") ?? Zaman(p, "lastModifiedDate") ?? gelis;

        // ---- Kalemler ----
        var kalemler = new List<OnlineKalem>();
        // Lines whose units were all cancelled come back from SatiriCevir with quantity 0 and are
        // left out here.
        if (p.TryGetProperty("lines", out var satirlar) && satirlar.ValueKind == JsonValueKind.Array)
            foreach (var s in satirlar.EnumerateArray())
                if (SatiriCevir(s) is { Adet: > 0 } kalem) kalemler.Add(kalem);

        var teslimatUcreti = Ondalik(p, "totalDeliveryPrice");

        // The order code falls back to orderNumber and then to "?". Missing totals become 0 TL. A
        // null pickup flag becomes false. The raw packageStatus is kept next to the mapped state
        // so that IptalNedeni and the display can use the original text.
        return new OnlineGelenSiparis(id, Metin(p, "storeId"), Metin(p, "orderCode") ?? Metin(p, "orderNumber") ?? "?",
            Metin(p, "orderNumber"), string.IsNullOrWhiteSpace(ad) ? "Müşteri" : ad, musteriTel, teslimatAdresi,
            Metin(p, "customerNote"), OdemeMetni(p), Para.TL(Ondalik(p, "totalPrice") ?? 0m),
            Para.TL(teslimatUcreti ?? 0m), gel == true, magazaPaket, DurumCevir(durum), durum,
            gelis, guncelleme, kalemler, (int?)Sayi(p, "preparationTime"),
            IptalNedeni(p, durum));
    }

    /// <summary>
    /// Matching ignores case. "cancelled" and "unsupplied" both map to Iptal, and null or any
    /// unknown status falls back to Yeni.
    /// </summary>
    private static OnlineDurum DurumCevir(string? d) => (d ?? "").ToLowerInvariant() switch
    {
        "created" => OnlineDurum.Yeni,          // Onay Bekliyor
        "picking" => OnlineDurum.Hazirlaniyor,          // Hazırlanıyor
        "invoiced" => OnlineDurum.Hazir,        // Hazırlandı / Hazır
        "shipped" => OnlineDurum.YolaCikti,          // Yemek Kuryesi aldı
        "delivered" => OnlineDurum.Teslim,      // Teslim edildi
        "cancelled" or "unsupplied" => OnlineDurum.Iptal,
        _ => OnlineDurum.Yeni,
    };

    /// <summary>
    /// İptal nedeni: cancelInfo içindeki metin; yoksa UnSupplied için "Restoran tarafından iptal
    /// edildi", Cancelled için müşteri/platform iptali metni.
    /// </summary>
    private static string? IptalNedeni(JsonElement p, string? durum)
    {
        // Only Cancelled and UnSupplied packages carry a reason (case-insensitive); every other
        // status returns null.
        if (!string.Equals(durum, "Cancelled", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(durum, "UnSupplied", StringComparison.OrdinalIgnoreCase))
            return null;

        string? r1 = null;
        if (p.TryGetProperty("cancelInfo", out var ci) && ci.ValueKind == JsonValueKind.Object)
        {
            // The first of the four cancelInfo keys that is present wins. A value that is only
            // whitespace falls through to the default texts below.
            r1 = Metin(ci, "reason") ?? Metin(ci, "reasonName")
                 ?? Metin(ci, "description") ?? Metin(ci, "cancelReason");
        }
        if (!string.IsNullOrWhiteSpace(r1)) return r1;
        if (string.Equals(durum, "UnSupplied", StringComparison.OrdinalIgnoreCase))
            return "Restoran tarafından iptal edildi";
        return "Müşteri ya da Trendyol tarafından iptal edildi";
    }

    /// <summary>
    /// Ödeme satırı: KAPIDA ÖDEMELİ = paymentType PAY_WITH_ON_DELIVERY + onDelivery (CASH/CARD);
    /// yemek kartı varsa "Online ödendi (yemek kartı)"; aksi hâlde "Online ödendi".
    /// </summary>
    static string? OdemeMetni(JsonElement p)
    {
        // A package without a payment object has no payment line (null).
        if (!p.TryGetProperty("payment", out var pay) || pay.ValueKind != JsonValueKind.Object) return null;

        if (string.Equals(Metin(pay, "paymentType"), "PAY_WITH_ON_DELIVERY",
            StringComparison.OrdinalIgnoreCase))
        {
            string? tip = null;
            if (pay.TryGetProperty("onDelivery", out var od))
            {
                // onDelivery is accepted either as a plain string or as an object carrying one of
                // three type keys. Any other JSON kind leaves the type unknown.
                tip = od.ValueKind == JsonValueKind.String ? od.GetString()
                    : od.ValueKind == JsonValueKind.Object
                        ? (Metin(od, "paymentType") ?? Metin(od, "type") ?? Metin(od, "paymentMethod"))
                        : null;
            }
            // The type is compared in upper case. A missing type gives the bare "Kapıda ödeme". An
            // unknown type such as "SOME_TYPE" is shown as "Kapıda ödeme: some type".
            return (tip ?? "").ToUpperInvariant() switch
            {
                "CASH" => "Kapıda ödeme: nakit",
                "CARD" => "Kapıda ödeme: kredi kartı",
                "" => "Kapıda ödeme",
                var t => "Kapıda ödeme: " + t.Replace('_', ' ').ToLowerInvariant(),
            };
        }
        // Any mealCard value other than null marks the payment as a meal card. Pay-on-delivery
        // packages were already handled above.
        if (pay.TryGetProperty("mealCard", out var mc) && mc.ValueKind != JsonValueKind.Null
            && mc.ValueKind != JsonValueKind.Undefined)
            return "Online ödendi (yemek kartı)";

        return "Online ödendi";
    }

    private static OnlineKalem SatiriCevir(JsonElement s)
    {
        // Her birimin packageItemId'si ayrı tutulur; iptal işaretli birimler sayılmaz, hepsi iptalse adet sıfırdır.
        var kimlikler = new List<string>();
        // Each entry in items is one unit. For example, 3 items with one marked isCancelled give 2
        // units and up to 2 ids. If all 3 are cancelled, the quantity is 0 and PaketiCevir drops
        // the line.
        var toplamAdet = 0;
        var iptalAdet = 0;
        if (s.TryGetProperty("items", out var ogeler) && ogeler.ValueKind == JsonValueKind.Array)
            foreach (var o in ogeler.EnumerateArray())
            {
                if (Mantik(o, "isCancelled") == true) { iptalAdet++; continue; }
                toplamAdet++;
                var pid = Metin(o, "packageItemId");
                if (!string.IsNullOrWhiteSpace(pid)) kimlikler.Add(pid);
            }
        // A line with no items array, or an empty one, counts as a single unit so that it is not
        // dropped.
        if (toplamAdet == 0 && iptalAdet == 0) toplamAdet = 1;
        // Unit price falls back to price and then to 0. The line total is unit × count, for
        // example 45.50 × 2 = 91.00.
        var birim = Ondalik(s, "unitSellingPrice")
            ?? Ondalik(s, "price") ?? 0m;
        var ekler = new List<string>();
        // All modifier names and ingredient changes are flattened into one comma-separated note; a
        // line without any gets null.
        EkleriTopla(s, ekler);
        return new OnlineKalem(Metin(s, "name") ?? "Ürün", toplamAdet, Para.TL(birim), Para.TL(birim * toplamAdet),
            ekler.Count == 0 ? null : string.Join(", ", ekler), kimlikler);
    }

    /// <summary>
    /// Bir satırdaki ekleri tek listede toplar: modifierProducts (iç içe) adları ile
    /// extraIngredients ("+ ") ve removedIngredients ("- ") malzemeleri.
    /// </summary>
    private static void EkleriTopla(JsonElement e, List<string> hedef)
    {
        // Modifiers are walked depth-first: each modifier's name is added, then its own nested
        // modifiers and ingredients. After all modifiers come the current element's extra and
        // removed ingredients.
        if (e.TryGetProperty("modifierProducts", out var mod) && mod.ValueKind == JsonValueKind.Array)
            foreach (var m in mod.EnumerateArray())
            {
                var ad = Metin(m, "name");
                if (!string.IsNullOrWhiteSpace(ad)) hedef.Add(ad);
                EkleriTopla(m, hedef);
            }
        foreach (var (anahtar, onek) in new[] { ("extraIngredients", "+ "), ("removedIngredients", "- ") })
        {
            if (e.TryGetProperty(anahtar, out var dizi) && dizi.ValueKind == JsonValueKind.Array)
                foreach (var x in dizi.EnumerateArray())
                {
                    // Ingredient entries may be bare strings or objects with a name. Blank entries
                    // are skipped.
                    var metin = x.ValueKind == JsonValueKind.String ? x.GetString() : Metin(x, "name");
                    if (!string.IsNullOrWhiteSpace(metin)) hedef.Add(onek + metin);
                }
        }
    }

    /// <summary>Seçilebilir iptal nedenleri; kendi kuryesi olan restoranda ek nedenler de vardır.</summary>
    public IReadOnlyList<OnlineIptalNedeni> IptalNedenleri(bool kendiKurye)
    {
        // The four base codes are always offered. 624 and 626 are added only for restaurants that
        // use their own courier.
        var liste = new List<OnlineIptalNedeni>
        {
            new(621, "Tedarik problemi"),
            new(622, "Mağaza kapalı"),
            new(623, "Mağaza siparişi hazırlayamıyor"),
            new(627, "Sipariş karışıklığı"),
        };
        if (kendiKurye)
        {
            liste.Add(new OnlineIptalNedeni(624, "Yüksek yoğunluk / kurye yok"));
            liste.Add(new OnlineIptalNedeni(626, "Teslimat alanı dışında"));
        }
        return liste;
    }

    /// <summary>
    /// Accepting sends the package id together with the chosen preparation time in minutes.
    /// </summary>
    public async Task KabulAsync(PlatformAyari ayar, OnlineSiparis s, int hazirlamaDk, CancellationToken ct = default)
    {
        using var istek = Istek(HttpMethod.Put, SiparisYolu(ayar) + "/picked", ayar,
            Govde(new { packageId = s.DisKimlik, preparationTime = hazirlamaDk }));
        await GonderAsync(istek, ct);
    }

    /// <summary>
    /// Marks the package as ready; the body carries only the package id.
    /// </summary>
    public async Task HazirAsync(PlatformAyari ayar, OnlineSiparis s, CancellationToken ct = default)
    {
        using var istek = Istek(HttpMethod.Put, SiparisYolu(ayar) + "/invoiced", ayar,
            Govde(new { packageId = s.DisKimlik }));
        await GonderAsync(istek, ct);
    }

    public async Task YolaCiktiAsync(PlatformAyari ayar, OnlineSiparis s, CancellationToken ct = default)
    {
        // Unlike accept and ready, the package id goes in the path here, and the body is an empty
        // JSON object.
        using var istek = Istek(HttpMethod.Put, SiparisYolu(ayar) + "/" + s.DisKimlik + "/manual-shipped", ayar, "{}");
        await GonderAsync(istek, ct);
    }

    public async Task TeslimAsync(PlatformAyari ayar, OnlineSiparis s, CancellationToken ct = default)
    {
        // Same shape as YolaCiktiAsync, on the manual-delivered path.
        using var istek = Istek(HttpMethod.Put, SiparisYolu(ayar) + "/" + s.DisKimlik + "/manual-delivered", ayar, "{}");
        await GonderAsync(istek, ct);
    }

    public async Task IptalAsync(PlatformAyari ayar, OnlineSiparis s, int nedenKodu, CancellationToken ct = default)
    {
        // The unsupplied request has to list item ids. Without any, the call is refused before
        // reaching the network.
        if (s.Kalemler.SelectMany(k => k.DisKimlikler).Count() == 0)
            throw new UygulamaHatasi("Siparişin iptal edilecek ürün kimlikleri bulunamadı. Listeyi yenileyip tekrar deneyin.");
        // Ids from every line are flattened into one list, so the whole package is reported as
        // unsupplied with the given reason code.
        var ids = s.Kalemler.SelectMany(k => k.DisKimlikler).ToList();
        using var istek = Istek(HttpMethod.Put, SiparisYolu(ayar) + "/unsupplied", ayar,
            Govde(new { packageId = s.DisKimlik, packageItems = ids,
                        reasonId = nedenKodu }));
        await GonderAsync(istek, ct);
    }

    /// <summary>Bilgileri sınar; satıcıya bağlı restoranları listeler.</summary>
    public async Task<string> BaglantiyiDenetleAsync(PlatformAyari ayar, CancellationToken ct = default)
    {
        // Credentials are checked before any network call.
        if (string.IsNullOrWhiteSpace(ayar.SaticiId) || string.IsNullOrWhiteSpace(ayar.ApiKey) || string.IsNullOrWhiteSpace(ayar.ApiSecret))
            throw new UygulamaHatasi("Satıcı ID, API Key ve API Secret'ı yazın.");

        // Only the first page of up to 50 restaurants is read.
        var url = Taban(ayar) + "store/meal/suppliers/" + ayar.SaticiId + "/stores?page=0&size=50";
        using var istek = Istek(HttpMethod.Get, url, ayar);
        var json = await GonderAsync(istek, ct);
        // The credentials have already been accepted at this point, so a body that does not parse
        // is still reported as a successful connection, only without names.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var isimler = new List<string>();
            if (doc.RootElement.TryGetProperty("restaurants", out var liste) && liste.ValueKind == JsonValueKind.Array)
                foreach (var r in liste.EnumerateArray())
                    isimler.Add((Metin(r, "name") ?? "Restoran") + " (Mağaza ID: " + Metin(r, "id") + ")");
            return isimler.Count == 0
                ? "Bağlantı başarılı ama bu satıcıya bağlı restoran görünmüyor."
                : "Bağlantı başarılı. Restoranlar: " + string.Join("; ", isimler);
        }
        catch (JsonException) { return "Bağlantı başarılı."; }
    }

    /// <summary>Restoranı aç/kapat. Mağaza ID yoksa satıcının tüm restoranları taranır; kaç restoran ayarlandıysa o döner.</summary>
    public async Task<int> MagazaDurumuAyarlaAsync(PlatformAyari ayar, bool acik, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ayar.SaticiId) || string.IsNullOrWhiteSpace(ayar.ApiKey) || string.IsNullOrWhiteSpace(ayar.ApiSecret))
            throw new UygulamaHatasi("Satıcı ID, API Key ve API Secret'ı yazın.");

        var magazalar = new List<string>();
        // A configured store id limits the change to that store; otherwise every listed restaurant
        // is targeted.
        if (!string.IsNullOrWhiteSpace(ayar.MagazaId))
        {
            magazalar.Add(ayar.MagazaId.Trim());
        }
        else
        {
            // Same first-page restaurant list as BaglantiyiDenetleAsync. JSON errors are swallowed
            // here, which leaves the list empty and leads to the not-found error below.
            using var liste = Istek(HttpMethod.Get, Taban(ayar) + "store/meal/suppliers/" + ayar.SaticiId + "/stores?page=0&size=50", ayar);
            var json = await GonderAsync(liste, ct);
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("restaurants", out var r) && r.ValueKind == JsonValueKind.Array)
                    foreach (var x in r.EnumerateArray())
                    {
                        var id = Metin(x, "id");
                        if (!string.IsNullOrEmpty(id)) magazalar.Add(id);
                    }
            }
            catch (JsonException) { }
        }
        if (magazalar.Count == 0)
            throw new UygulamaHatasi("Bu satıcıya bağlı restoran bulunamadı.");
        // Stores are updated one after another. If one request throws, stores already updated stay
        // changed and no count is returned.
        foreach (var magaza in magazalar)
        {
            using var istek = Istek(HttpMethod.Put, $"{Taban(ayar)}store/meal/suppliers/{ayar.SaticiId}/stores/{magaza}/status", ayar,
                Govde(new { status = acik ? "OPEN" : "CLOSED" }));
            await GonderAsync(istek, ct);
        }
        return magazalar.Count;
    }

    // =====================================================================
    // Ürünler + ürün satış durumu
    // =====================================================================

    /// <summary>Bu platform ürün listeleme + satış durumu DESTEKLER.</summary>
    public bool UrunYonetimiVar => true;

    /// <summary>
    /// Shared credential check for the product methods, with the same message as the inline checks
    /// above.
    /// </summary>
    private static void BilgiDolu(PlatformAyari a)
    {
        if (string.IsNullOrWhiteSpace(a.SaticiId) || string.IsNullOrWhiteSpace(a.ApiKey)
            || string.IsNullOrWhiteSpace(a.ApiSecret))
            throw new UygulamaHatasi("Satıcı ID, API Key ve API Secret'ı yazın.");
    }

    /// <summary>
    /// Returns (id, name) pairs. A configured store id comes with an empty name, because no
    /// restaurant list is fetched in that case.
    /// </summary>
    private static async Task<List<(string Id, string Ad)>> MagazalariBulAsync(
        PlatformAyari ayar, CancellationToken ct)
    {
        var magazalar = new List<(string, string)>();
        if (!string.IsNullOrWhiteSpace(ayar.MagazaId))
        {
            magazalar.Add((ayar.MagazaId.Trim(), ""));
        }
        else
        {
            using var liste = Istek(HttpMethod.Get,
                Taban(ayar) + "store/meal/suppliers/" + ayar.SaticiId + "/stores?page=0&size=50", ayar);
            var json = await GonderAsync(liste, ct);
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("restaurants", out var r) && r.ValueKind == JsonValueKind.Array)
                    foreach (var x in r.EnumerateArray())
                    {
                        var id = Metin(x, "id");
                        if (!string.IsNullOrEmpty(id)) magazalar.Add((id, Metin(x, "name") ?? ""));
                    }
            }
            catch (JsonException) { }
        }
        return magazalar;
    }

    /// <summary>
    /// Satıcının tüm restoranlarının menüsü. Ürün kimliği "mağazaId:ürünKimliği" biçimindedir;
    /// birden çok restoranda kategori adına restoran adı eklenir.
    /// </summary>
    public async Task<IReadOnlyList<OnlineMenuKategori>> MenuGetirAsync(
        PlatformAyari ayar, CancellationToken ct = default)
    {
        BilgiDolu(ayar);
        // With more than one restaurant, each category name gets the restaurant name as a prefix,
        // so categories with the same name stay apart.
        var magazalar = await MagazalariBulAsync(ayar, ct);
        if (magazalar.Count == 0)
            throw new UygulamaHatasi("Bu satıcıya bağlı restoran bulunamadı.");

        var sonuc = new List<OnlineMenuKategori>();
        foreach (var (id, ad) in magazalar)
        {
            using var urun = Istek(HttpMethod.Get,
                $"{Taban(ayar)}product/meal/suppliers/{ayar.SaticiId}/stores/{id}/products", ayar);
            var json = await GonderAsync(urun, ct);
            sonuc.AddRange(MenuyuCevir(json, id, magazalar.Count > 1 ? ad : ""));
        }
        return sonuc;
    }

    /// <summary>Menü cevabını sınanabilir biçimde çözümler (ağ YOK): BÖLÜMLERE göre kategori.</summary>
    public static IReadOnlyList<OnlineMenuKategori> MenuyuCevir(string json, string magazaId,
        string magazaAdi = "")
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { throw new UygulamaHatasi("Trendyol menü için beklenmeyen bir yanıt verdi (okunamadı)."); }

        using (doc)
        {
            var kok = doc.RootElement;

            // 1) Ürünler: status ACTIVE ise satışa açık.
            var urunler = new Dictionary<string, (string Ad, bool Acik)>();
            // Product lookup keyed by id; a repeated id keeps its last entry. Only status ACTIVE
            // (case-insensitive) counts as on sale.
            if (kok.TryGetProperty("products", out var dizi) && dizi.ValueKind == JsonValueKind.Array)
                foreach (var u in dizi.EnumerateArray())
                {
                    var id = Metin(u, "id");
                    if (id is null or "") continue;
                    urunler[id] = (Metin(u, "name") ?? id,
                        string.Equals(Metin(u, "status"), "ACTIVE", StringComparison.OrdinalIgnoreCase));
                }

            // 2) Bölümler: restorandaki kategoriler, sıraya göre.
            var onek = string.IsNullOrWhiteSpace(magazaAdi) ? "" : magazaAdi + " › ";
            // Records which products have been placed in a section, so that the rest can go under
            // "Diğer".
            var kullanilan = new HashSet<string>();
            var kategoriler = new List<OnlineMenuKategori>();
            if (kok.TryGetProperty("sections", out var bolumler) && bolumler.ValueKind == JsonValueKind.Array)
            {
                // Sections, and products inside each section, are ordered by position, with a
                // missing position counting as 0. OrderBy is stable, so ties keep their source
                // order.
                foreach (var b in bolumler.EnumerateArray().OrderBy(x => Sayi(x, "position") ?? 0))
                {
                    var kalemler = new List<OnlineMenuUrun>();
                    if (b.TryGetProperty("products", out var bu) && bu.ValueKind == JsonValueKind.Array)
                        foreach (var x in bu.EnumerateArray().OrderBy(x => Sayi(x, "position") ?? 0))
                        {
                            var id = Metin(x, "id");
                            if (id is null or "") continue;
                            // A section entry whose id is not in the products array is skipped. A
                            // product listed in two sections appears in both.
                            if (!urunler.TryGetValue(id, out var bilgi)) continue;
                            kullanilan.Add(id);
                            kalemler.Add(new OnlineMenuUrun($"{magazaId}:{id}", bilgi.Ad, bilgi.Acik));
                        }
                    // Sections with no matching products are left out. With magazaAdi "A", a
                    // section "Pizza" is named "A › Pizza".
                    if (kalemler.Count > 0)
                        kategoriler.Add(new OnlineMenuKategori(onek + (Metin(b, "name") ?? "Diğer"), kalemler));
                }
            }
            // Hiçbir bölüme atanmamış ürünler "Diğer" altında toplanır.
            var diger = urunler.Where(x => !kullanilan.Contains(x.Key))
                .Select(x => new OnlineMenuUrun($"{magazaId}:{x.Key}", x.Value.Ad, x.Value.Acik)).ToList();
            // Unassigned products follow in dictionary order, under the same restaurant prefix.
            if (diger.Count > 0) kategoriler.Add(new OnlineMenuKategori(onek + "Diğer", diger));
            return kategoriler;
        }
    }

    /// <summary>
    /// Tek bir ürünün satışa açık/kapalı durumu. Kimlik "mağazaId:ürünKimliği" biçimindedir.
    /// </summary>
    public async Task UrunDurumuAyarlaAsync(
        PlatformAyari ayar, string urunKimligi, bool acik, CancellationToken ct = default)
    {
        BilgiDolu(ayar);
        // The id must be exactly two non-empty all-digit parts. For example, "12:345" passes,
        // while "12:abc", "12" or "1:2:3" are rejected before any request.
        var parca = (urunKimligi ?? "").Split(':');
        if (parca.Length != 2 || parca.Any(p => p.Length == 0 || !p.All(char.IsDigit)))
            throw new UygulamaHatasi("Ürün kimliği geçersiz. Ürün listesini yenileyin.");

        var yol = $"{Taban(ayar)}product/meal/suppliers/{ayar.SaticiId}/stores/{parca[0]}/products/{parca[1]}/status";
        using var istek = Istek(HttpMethod.Put, yol, ayar,
            Govde(new { status = acik ? "ACTIVE" : "PASSIVE" }));
        // HataMetni's 409 text contains "(409)", so the message check here picks out the conflict
        // and replaces it with a hint specific to products.
        try { await GonderAsync(istek, ct); }
        catch (UygulamaHatasi ex) when (ex.Message.Contains("409"))
        {
            throw new UygulamaHatasi("Aynı restoranda başka bir değişiklik yapılıyormuş (409). Listeyi yenileyip tekrar deneyin.");
        }
    }

    // ---------------------------------------------------------------- çözümleme yardımcıları

    private static string? Metin(JsonElement e, string alan)
    {
        // Numbers come back as their raw JSON text and booleans as "true" or "false". Null, arrays
        // and objects, missing keys, and any element that is not an object all give null.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(alan, out var x)) return null;
        return x.ValueKind switch
        {
            JsonValueKind.String => x.GetString(),
            JsonValueKind.Number => x.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    private static long? Sayi(JsonElement e, string alan)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(alan, out var x)) return null;
        // A whole number is read as Int64 first. A fractional number is truncated toward zero, for
        // example 12.9 becomes 12. A numeric string such as "42" is also accepted.
        if (x.ValueKind == JsonValueKind.Number && x.TryGetInt64(out var n)) return n;
        if (x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var d)) return (long)d;
        if (x.ValueKind == JsonValueKind.String && long.TryParse(x.GetString(), out var t)) return t;
        return null;
    }

    private static decimal? Ondalik(JsonElement e, string alan)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(alan, out var x)) return null;
        // Numeric strings are parsed with the invariant culture, so "12.50" gives 12.50 whatever
        // the machine's locale.
        if (x.ValueKind == JsonValueKind.Number && x.TryGetDecimal(out var d)) return d;
        if (x.ValueKind == JsonValueKind.String &&
            decimal.TryParse(x.GetString(), System.Globalization.NumberStyles.Any,
                             System.Globalization.CultureInfo.InvariantCulture, out var t)) return t;
        return null;
    }

    /// <summary>
    /// Only real JSON booleans count; a string such as "true" gives null.
    /// </summary>
    private static bool? Mantik(JsonElement e, string alan)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(alan, out var x)) return null;
        return x.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    private static DateTimeOffset? Zaman(JsonElement e, string alan)
    {
        var ms = Sayi(e, alan);
        // Values are Unix epoch milliseconds. A missing value, zero or a negative number gives
        // null, so the callers' fallbacks apply.
        return ms is null or <= 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(ms.Value);
    }

    /// <summary>
    /// Uses default serializer options, so property names go out exactly as written in the
    /// anonymous objects, for example packageId.
    /// </summary>
    private static string Govde(object o) => JsonSerializer.Serialize(o);
}
