/*
 * Connects the point-of-sale to an online food-ordering platform only through a relay server. It
 * turns relay JSON into the app's order, item and menu models, and pushes order status, store and
 * product changes back. Every request goes through CagriAsync, which validates the settings,
 * builds the relay URL, attaches both keys and turns HTTP, timeout and parse failures into
 * UygulamaHatasi messages. Order polling first registers with the relay again whenever the
 * address/key combination differs from the last registration. It then refreshes the
 * cancellation-reason cache when that cache is empty or older than six hours, and converts the
 * returned records through KaydiCevir. The HttpClient, the registration key and the reason cache
 * are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Online;
using PrileNix.Domain.Ortak;

namespace PrileNix.Infrastructure;

/// <summary>
/// Migros Yemek - <b>sadece relay üzerinden</b> çalışan istemci.
/// Kasa her istekte relay anahtarını (Bearer) ve Migros restoran API anahtarını
/// (x-migros-api-key) gönderir.
/// </summary>
public sealed class MigrosYemekIstemcisi : IOnlinePlatformIstemcisi
{
    /// <summary>
    /// One client serves every instance and call, so connections are pooled instead of opened per
    /// request. Its 30-second timeout is what CagriAsync reports as the relay not answering in
    /// time.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    /// <summary>
    /// Holds the trimmed "address|apiKey|relayKey" of the last successful registration, and
    /// SiparisleriGetirAsync compares against it. It is null until then, so the first poll always
    /// registers. It is set only after the kayit call succeeds, so a failed registration is tried
    /// again on the next poll.
    /// </summary>
    private static string? _kayitliAnahtar;
    private static HttpClient CreateHttp()
    {
        var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        // The user agent is added to the default headers once, so the shared client sends it with
        // every request.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("FenmetroKasa/1.0");
        return http;
    }
    public OnlinePlatform Platform => OnlinePlatform.MigrosYemek;

    // ---------------------------------------------------------------------
    // Relay istemcisi
    // ---------------------------------------------------------------------

    private static string Taban(PlatformAyari a)
    {
        // Sondaki slash her ihtimâlde siliniyor.
        var ham = (a.RelayAdresi ?? "").Trim().TrimEnd('/');
        // A null, empty or whitespace-only address stops here, before any request is built.
        if (ham.Length == 0)
            throw new UygulamaHatasi("Relay adresini yazın (ör. https://fenmetro-relay.xxxx.workers.dev).");
        // Only absolute URLs are accepted. Plain http is allowed only when the host is loopback,
        // such as localhost; any other host must use https.
        if (!Uri.TryCreate(ham, UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttps && !u.IsLoopback))
            throw new UygulamaHatasi("Relay adresi https:// ile başlamalı.");

        var temel = ham;
        // Trimming the trailing slash first matters because SozlesmeYolu starts with "/". The
        // result always ends in "/", so callers append relative segments such as "kayit" or
        // "siparisler?since=..." directly.
        return temel + SozlesmeYolu;
    }

    /// <summary>
    /// ApiKey carries the restaurant's platform key and ApiSecret carries the relay key. Both must
    /// be non-blank before any request, which is why later code can call Trim on them without null
    /// checks.
    /// </summary>
    private static void Dolu(PlatformAyari a)
    {
        if (string.IsNullOrWhiteSpace(a.ApiKey))
            throw new UygulamaHatasi("Migros restoran API Key'ini yazın.");
        if (string.IsNullOrWhiteSpace(a.ApiSecret))
            throw new UygulamaHatasi("Relay anahtarını yazın.");
    }

    private static async Task<JsonDocument> CagriAsync(PlatformAyari a, HttpMethod yontem, string yol,
                                                       object? govde, CancellationToken ct)
    {
        // Validation runs before Taban, so a missing key is reported before a bad address.
        Dolu(a);
        using var istek = new HttpRequestMessage(yontem, Taban(a) + yol);
        istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", a.ApiSecret.Trim());
        // Migros anahtarı relay'e x-migros-api-key başlığında gider.
        istek.Headers.TryAddWithoutValidation("x-migros-api-key", a.ApiKey.Trim());
        // Only POST calls pass a body; GET calls pass null and send no content. KaydolAsync passes
        // an empty anonymous object, which serializes to "{}".
        if (govde != null)
            istek.Content = new StringContent(JsonSerializer.Serialize(govde), Encoding.UTF8, "application/json");
        try
        {
            using var yanit = await Http.SendAsync(istek, ct);
            // The body is read before the status check so HataMetni can build the error text from
            // it.
            var icerik = await yanit.Content.ReadAsStringAsync(ct);
            if (!yanit.IsSuccessStatusCode)
                throw new UygulamaHatasi(HataMetni((int)yanit.StatusCode, icerik));
            // An empty success body becomes "{}", so callers' TryGetProperty lookups find nothing
            // instead of parsing failing. The caller owns the returned document and must dispose
            // it.
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(icerik) ? "{}" : icerik);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled, so this is the client's
            // 30-second timeout. A real cancellation by the caller is not caught and propagates
            // unchanged.
            throw new UygulamaHatasi("Relay sunucusu zamanında yanıt vermedi. Biraz sonra tekrar deneyin.");
        }
        catch (HttpRequestException)
        {
            // Covers failures to send, such as DNS, connection or TLS errors, which never produce
            // a status code.
            throw new UygulamaHatasi("Relay sunucusuna ulaşılamadı. İnternet bağlantısını ve relay adresini kontrol edin.");
        }
        catch (JsonException)
        {
            // Only a success body that is non-blank but not valid JSON gets here. Error bodies are
            // parsed inside HataMetni, which swallows its own JsonException.
            throw new UygulamaHatasi("Relay beklenmeyen bir yanıt verdi. Adresin doğru olduğundan emin olun.");
        }
    }

    /// <summary>
    /// Turns a failed status and its body into a user-facing message. A non-blank string "hata" in
    /// an object body wins and is prefixed with the platform name; otherwise the status code picks
    /// a fixed text. For example, 503 with a plain-text body gives the temporary-error text, and
    /// 403 with "{}" gives "...reddedildi (403).".
    /// </summary>
    public static string HataMetni(int kod, string govde)
    {
        // Relay hata gövdesinde {"hata":"..."} döndürürse bu metin aynen gösterilir.
        string? mesaj = null;
        try
        {
            using var d = JsonDocument.Parse(govde);
            // Only an object root is inspected, so array, string or number bodies fall through to
            // the status-code text.
            if (d.RootElement.ValueKind == JsonValueKind.Object &&
                d.RootElement.TryGetProperty("hata", out var m))
                mesaj = m.GetString();
        }
        catch (JsonException) { }
        if (!string.IsNullOrWhiteSpace(mesaj)) return "Migros Yemek: " + mesaj;
        // The arms are tried in order: 401 and 404 exactly, then any code of 500 or more, then
        // every other code, including the remaining 4xx values.
        return kod switch
        {
            401 => "Relay anahtarı kabul edilmedi (401). Anahtarı kontrol edin.",
            404 => "Relay adresi yanlış görünüyor (404).",
            >= 500 => "Relay sunucusu geçici bir hata verdi. Birkaç dakika sonra tekrar deneyin.",
            _ => $"Migros Yemek isteği reddedildi ({kod})."
        };
    }

    // Relay üzerindeki sözleşme yolu; tüm çağrılar bu kökün altındadır.
    private const string SozlesmeYolu = "/api/migros/";

    /// <summary>
    /// İlk bağlantı: relay'e kaydolur ve restoran için özeti döndürür.
    /// Kaydedilen adres/anahtar birleşimi hatırlanır.
    /// </summary>
    private static async Task<JsonElement> KaydolAsync(PlatformAyari a, CancellationToken ct)
    {
        // The response root is the restaurant summary that BaglantiyiDenetleAsync reads, with
        // fields such as ad, magazaId and entegrasyonAktif.
        using var d = await CagriAsync(a, HttpMethod.Post, "kayit", new { }, ct);
        // Built in the same form as the key in SiparisleriGetirAsync, so unchanged settings
        // compare equal and the next poll skips registration.
        _kayitliAnahtar = $"{(a.RelayAdresi ?? "").Trim()}|{a.ApiKey.Trim()}|{a.ApiSecret.Trim()}";
        // Clone detaches the element from the document that is disposed when this method returns;
        // without it the returned element could not be read.
        return d.RootElement.Clone();
    }

    /// <summary>
    /// Migros'un iptal nedenlerini relay'den yükler ve önbelleğe alır.
    /// </summary>
    private static async Task NedenleriYukleAsync(PlatformAyari a, CancellationToken ct)
    {
        using var d = await CagriAsync(a, HttpMethod.Get, "iptal-nedenleri", null, ct);
        var liste = new List<OnlineIptalNedeni>();
        if (d.RootElement.TryGetProperty("nedenler", out var dizi) &&
            dizi.ValueKind == JsonValueKind.Array)
        {
            foreach (var n in dizi.EnumerateArray())
            {
                // Reasons without an integer "kod", or with a missing or empty "ad", are skipped.
                // A response without a "nedenler" array leaves the list empty.
                if (!n.TryGetProperty("kod", out var k) || !k.TryGetInt32(out var kod)) continue;
                var ad = Metin(n, "ad");
                if (ad != null && ad.Length > 0)
                    liste.Add(new OnlineIptalNedeni(kod, ad));
            }
        }
        // The whole list is replaced under the lock. An empty result still records the time, but
        // because Count is 0 the next poll tries to load again.
        lock (Kilit)
        {
            _nedenler = liste;
            _nedenZamani = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Guards _nedenler and _nedenZamani together, so a reader never sees a list paired with a
    /// different load time.
    /// </summary>
    private static readonly object Kilit = new();
    private static List<OnlineIptalNedeni> _nedenler = new List<OnlineIptalNedeni>();
    /// <summary>
    /// MinValue together with the empty list means "never loaded", so the first poll always
    /// fetches.
    /// </summary>
    private static DateTimeOffset _nedenZamani = DateTimeOffset.MinValue;

    // ---------------------------------------------------------------------
    // Sipariş akışı
    // ---------------------------------------------------------------------

    public async Task<IReadOnlyList<OnlineGelenSiparis>> SiparisleriGetirAsync(PlatformAyari ayar, DateTimeOffset baslangic, CancellationToken ct = default)
    {
        // Relay adresi ya da anahtarlar değiştiyse ilk sipariş çekiminde
        // relay'e yeniden kaydolunur.
        var anahtar = $"{(ayar.RelayAdresi ?? "").Trim()}|{(ayar.ApiKey ?? "").Trim()}|{(ayar.ApiSecret ?? "").Trim()}";
        // The values are trimmed, so whitespace-only edits to the settings do not trigger a new
        // registration. If registration fails it throws and aborts this poll.
        if (_kayitliAnahtar != anahtar)
        {
            await KaydolAsync(ayar, ct);
        }

        // İptal nedenleri boşsa ya da 6 saatten eskiyse yenilenir;
        // yüklenemezse sipariş çekimi yine de sürer.
        bool nedenAlinsin;
        // For example, a list loaded seven hours ago gives an age over six hours and is fetched
        // again. A list loaded one hour ago is reused.
        lock (Kilit) nedenAlinsin = _nedenler.Count == 0
                                    || DateTimeOffset.UtcNow - _nedenZamani > TimeSpan.FromHours(6);
        if (nedenAlinsin)
        {
            // Only UygulamaHatasi is swallowed; a cancellation from the caller still ends the
            // poll.
            try { await NedenleriYukleAsync(ayar, ct); } catch (UygulamaHatasi) { }
        }

        // The start time is sent as Unix milliseconds; for example, one second after the epoch
        // becomes since=1000.
        var yol = "siparisler?since=" + baslangic.ToUnixTimeMilliseconds();
        using var d = await CagriAsync(ayar, HttpMethod.Get, yol, null, ct);
        var liste = new List<OnlineGelenSiparis>();
        // A response without a "siparisler" array yields an empty list, not an error.
        if (d.RootElement.TryGetProperty("siparisler", out var dizi) &&
            dizi.ValueKind == JsonValueKind.Array)
        {
            foreach (var kayit in dizi.EnumerateArray())
            {
                var s = KaydiCevir(kayit);
                // Records with no id, or with no "siparis" object, come back as null and are
                // dropped.
                if (s != null) liste.Add(s);
            }
        }
        return liste;
    }

    // ---------------------------------------------------------------------
    // Çeviri (relay'in özetini kasanın modeline oturtuyoruz)
    // ---------------------------------------------------------------------

    public static OnlineGelenSiparis? KaydiCevir(JsonElement kayit)
    {
        // A relay record has the top-level fields id, durum, olusturma, guncelleme and
        // iptalNedeni, and holds the platform's own order object under "siparis". Metin turns a
        // numeric id into its raw text.
        var kimlik = Metin(kayit, "id");
        if (string.IsNullOrWhiteSpace(kimlik) || !kayit.TryGetProperty("siparis", out var det) ||
            det.ValueKind != JsonValueKind.Object)
            return null;

        var musteri = Nesne(det, "customer");
        // fullName yoksa firstName + lastName birleştirilir.
        var ad = Metin(musteri, "fullName");
        // Blank name parts are filtered out before joining, so a record with only firstName gets
        // no stray space. If every part is missing, the result is "" and becomes "Müşteri" below.
        if (string.IsNullOrWhiteSpace(ad))
            ad = string.Join(" ", new[] { Metin(musteri, "firstName"), Metin(musteri, "lastName") }
                                  .Where(x => !string.IsNullOrWhiteSpace(x)));
        ad ??= "";

        // Adres: detail esas alınır; direction farklıysa tarif olarak eklenir.
        var adres = Nesne(musteri, "deliveryAddress");
        var detay = Metin(adres, "detail");
        var tarif = Metin(adres, "direction");
        // The comparison ignores case, so a direction equal to the detail is not repeated. For
        // example, detail "Kat 2" with direction "Bina girişi" gives "Kat 2 — Tarif: Bina girişi";
        // without a detail it gives just "Tarif: Bina girişi".
        if (!string.IsNullOrWhiteSpace(tarif) &&
            !string.Equals(tarif, detay, StringComparison.OrdinalIgnoreCase))
            detay = string.IsNullOrWhiteSpace(detay) ? "Tarif: " + tarif : detay + " — Tarif: " + tarif;

        // Only the value "RESTAURANT", in any case, sets the flag. A missing value or any other
        // provider gives false.
        var gelGetir = string.Equals(Metin(det, "deliveryProvider"), "RESTAURANT",
                                     StringComparison.OrdinalIgnoreCase);

        // Kalemler
        var kalemler = new List<OnlineKalem>();
        if (det.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var it in items.EnumerateArray())
                kalemler.Add(KalemiCevir(it));

        // Ödenecek tutar: indirimli varsa onu, yoksa brüt. Kuruş birimi.
        var fiyat = Nesne(det, "prices");
        var ind = Kurus(Nesne(fiyat, "discounted"));
        var brut = Kurus(Nesne(fiyat, "total"));
        // Kurus divides pennies by 100. A discounted.amountAsPenny of 8950 gives 89.50, which is
        // used even if total is 10000. If both are missing, the total is 0.
        var toplam = ind ?? brut ?? 0m;

        // Müşteri notu: extendedProperties.orderNote ile bayrakları tek satıra topla.
        var ext = Nesne(det, "extendedProperties");
        var notlar = new List<string>();
        var aNot = Metin(ext, "orderNote");
        if (!string.IsNullOrWhiteSpace(aNot)) notlar.Add(aNot.Trim());
        if (Mantik(ext, "contactlessDelivery") == true) notlar.Add("Temassız teslimat");
        if (Mantik(ext, "saveGreen") == true) notlar.Add("Plastik çatal-bıçak göndermeyin");
        // A note is added only when a flag is explicitly true or false as checked; missing flags
        // add nothing. The notes are joined with " • " further down.
        if (Mantik(ext, "ringDoorBell") == false) notlar.Add("Zili çalmayın");

        var log = Nesne(det, "log");
        // The platform log's creation time is preferred over the relay's olusturma; both are Unix
        // milliseconds.
        var olusturma = Sayi(log, "createdAsMs") ?? Sayi(kayit, "olusturma");
        var guncelleme = Sayi(kayit, "guncelleme");

        var platformDurumu = Metin(kayit, "durum");
        var gorunenKod = Metin(ext, "shortCode");
        // The short code is the identifier shown to staff; without one, the full id is used.
        if (string.IsNullOrWhiteSpace(gorunenKod)) gorunenKod = kimlik;

        // Ödeme bilgisi payment.type altından okunur.
        string? odemeMetni = OdemeMetni(det);

        // Missing or non-positive timestamps become the current UTC time, because a null fails the
        // "> 0" test. The delivery fee is always 0, GelAl is false and Teslimat is null for this
        // platform.
        return new OnlineGelenSiparis(
            DisKimlik: kimlik,
            SubeKodu: Metin(Nesne(det, "store"), "id"),
            Kimlik: gorunenKod,
            SiparisNo: kimlik,
            MusteriAdi: string.IsNullOrWhiteSpace(ad) ? "Müşteri" : ad,
            MusteriTelefon: Metin(musteri, "phoneNumber"),
            MusteriAdres: string.IsNullOrWhiteSpace(detay) ? null : detay,
            Notu: notlar.Count == 0 ? null : string.Join(" • ", notlar),
            OdemeYontemi: odemeMetni,
            Toplam: Para.TL(toplam),
            TeslimatUcreti: Para.TL(0m),
            GelAl: false,
            MigrosGelirGetirir: gelGetir,
            Durum: DurumCevir(platformDurumu),
            PlatformDurumu: platformDurumu,
            OlusturmaUtc: olusturma > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(olusturma.Value) : DateTimeOffset.UtcNow,
            GuncellemeUtc: guncelleme > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(guncelleme.Value) : DateTimeOffset.UtcNow,
            Kalemler: kalemler,
            Teslimat: null,
            IptalNedeni: Metin(kayit, "iptalNedeni")
        );
    }

    /// <summary>
    /// Matches the exact, case-sensitive status names the relay sends. Null or any unknown value
    /// becomes Yeni.
    /// </summary>
    private static OnlineDurum DurumCevir(string? d) => d switch
    {
        "Hazirlaniyor" => OnlineDurum.Hazirlaniyor,
        "Hazir" => OnlineDurum.Hazir,
        "YolaCikti" => OnlineDurum.YolaCikti,
        "Teslim" => OnlineDurum.Teslim,
        "Iptal" => OnlineDurum.Iptal,
        _ => OnlineDurum.Yeni,
    };

    /// <summary>
    /// Ödeme tipi <c>payment.type</c> altında gelir: çevrimiçi ödemeyse
    /// "Online ödendi", değilse açıklama metni ya da "Kapıda ödeme".
    /// </summary>
    private static string? OdemeMetni(JsonElement p)
    {
        // Nesne returns a default element for missing or non-object members, so this chain never
        // throws. Without a payment.type object the result is null.
        var pay = Nesne(Nesne(p, "payment"), "type");
        if (pay.ValueKind != JsonValueKind.Object) return null;
        if (Mantik(pay, "isOnlinePayment") == true) return "Online ödendi (Migros Yemek)";
        var aciklama = Metin(pay, "description");
        // An explicitly true isOnlinePayment wins. Otherwise the platform's description is used,
        // or "Kapıda ödeme" when there is none.
        return aciklama ?? "Kapıda ödeme";
    }

    private static OnlineKalem KalemiCevir(JsonElement it)
    {
        // A missing amount means 1, and zero or negative amounts are clamped to 1, so the division
        // further down never divides by zero.
        var adet = (int)(Sayi(it, "amount") ?? 1);
        if (adet < 1) adet = 1;
        var ad = Metin(it, "name") ?? "Ürün";
        var birim = (Sayi(it, "price") ?? 0L) / 100m;
        var notlar = new List<string>();
        decimal eklenti = 0m;
        if (it.TryGetProperty("options", out var sec) && sec.ValueKind == JsonValueKind.Array)
        {
            foreach (var o in sec.EnumerateArray())
            {
                // Only top-level option prices are added, and the discounted price is preferred.
                // Sub-options show up only in the notes.
                eklenti += (Sayi(o, "primaryDiscountedPrice") ?? Sayi(o, "primaryPrice") ?? 0L) / 100m;
                SecenekYaz(o, notlar, "");
            }
        }
        var aciklama = Metin(it, "note");
        if (!string.IsNullOrWhiteSpace(aciklama))
            notlar.Add("Not: " + aciklama.Trim());

        var satir = birim + eklenti;
        // The sum is passed as the line total and the unit price is derived from it. For example,
        // price 2500 with one option discounted to 250 and amount 3 gives a line total of 27.50
        // and a unit price of 9.17.
        return new OnlineKalem(ad, adet, Para.TL(Math.Round(satir / adet, 2)), Para.TL(satir),
                               notlar.Count == 0 ? null : string.Join(", ", notlar),
                               new List<string>());
    }

    /// <summary>
    /// Seçenekleri ve alt seçenekleri satır satır yazıyoruz; çıkarılanlar
    /// "ÇIKAR:" ile, diğerleri varsa headerName (örn. "Ekler") ile başlar.
    /// </summary>
    private static void SecenekYaz(JsonElement o, List<string> hedef, string girinti)
    {
        // For example, header "Ekler", itemNames "Ketçap" and quantity 2 give "Ekler: Ketçap x2".
        // An excluded "Soğan" gives "ÇIKAR: Soğan" with no header. An option with blank itemNames
        // adds no line, but its sub-options are still written.
        var ad = Metin(o, "itemNames");
        if (!string.IsNullOrWhiteSpace(ad))
        {
            var baslik = Metin(o, "headerName");
            var adet = Sayi(o, "quantity") ?? 0L;
            var satir = (Mantik(o, "excluded") == true ? "ÇIKAR: " : girinti) + ad
                        + (adet > 1 ? $" x{adet}" : "");
            if (Mantik(o, "excluded") != true && !string.IsNullOrWhiteSpace(baslik))
                satir = baslik + ": " + satir;
            hedef.Add(satir);
        }
        // Sub-options are visited depth-first with the same prefix. The caller passes "", so
        // nested choices appear as a flat list.
        if (o.TryGetProperty("subOptions", out var sub) && sub.ValueKind == JsonValueKind.Array)
            foreach (var c in sub.EnumerateArray())
                SecenekYaz(c, hedef, girinti);
    }

    // ---------------------------------------------------------------------
    // Sipariş durumu
    // ---------------------------------------------------------------------

    private static Task<JsonDocument> IslemAsync(PlatformAyari a, OnlineSiparis s, string islem, int? neden, CancellationToken ct)
        => CagriAsync(a, HttpMethod.Post, "islem", new { disKimlik = s.DisKimlik, islem, neden }, ct);

    /// <summary>
    /// Every status call posts the relay's action word to "islem" along with disKimlik. The
    /// returned document is disposed at once because nothing in it is read.
    /// </summary>
    public async Task KabulAsync(PlatformAyari ayar, OnlineSiparis s, int hazirlamaDk, CancellationToken ct = default)
        => (await IslemAsync(ayar, s, "Approved", null, ct)).Dispose();

    public async Task HazirAsync(PlatformAyari ayar, OnlineSiparis s, CancellationToken ct = default)
        => (await IslemAsync(ayar, s, "Prepared", null, ct)).Dispose();

    public async Task YolaCiktiAsync(PlatformAyari ayar, OnlineSiparis s, CancellationToken ct = default)
        => (await IslemAsync(ayar, s, "Delivery", null, ct)).Dispose();

    public async Task TeslimAsync(PlatformAyari ayar, OnlineSiparis s, CancellationToken ct = default)
        => (await IslemAsync(ayar, s, "Completed", null, ct)).Dispose();

    /// <summary>
    /// This is the only action that sends a reason; the code is expected to come from the list
    /// IptalNedenleri returns.
    /// </summary>
    public async Task IptalAsync(PlatformAyari ayar, OnlineSiparis s, int nedenKodu, CancellationToken ct = default)
        => (await IslemAsync(ayar, s, "Iptal", nedenKodu, ct)).Dispose();

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while a reload replaces the
    /// cache. The copy is empty until the first successful load.
    /// </summary>
    public IReadOnlyList<OnlineIptalNedeni> IptalNedenleri(bool kendiKurye)
    {
        // Relay'in /iptal-nedenleri ucundan önbelleğe alınan liste.
        lock (Kilit) return _nedenler.ToList();
    }

    // ---------------------------------------------------------------------
    // Bağlantı / mağaza / ürün
    // ---------------------------------------------------------------------

    public async Task<string> BaglantiyiDenetleAsync(PlatformAyari ayar, CancellationToken ct = default)
    {
        // Registers every time, even with unchanged settings, and so also refreshes the stored
        // registration key.
        var kayit = await KaydolAsync(ayar, ct);
        // İptal nedenlerini de önbelleğe al; hata bağlantı denetimini bozmaz.
        try { await NedenleriYukleAsync(ayar, ct); } catch (UygulamaHatasi) { }

        var ad = Metin(kayit, "ad") ?? "Restoran";
        var sonuc = new List<string> { $"Bağlantı başarılı. Restoran: {ad} (ID {Metin(kayit, "magazaId")})" };
        // Warnings appear only for fields that are explicitly false; missing fields add nothing.
        // When the restaurant is closed for sales, the working-hours check is skipped.
        if (Mantik(kayit, "entegrasyonAktif") == false)
            sonuc.Add("UYARI: Migros panelindeki Pos Entegrasyonu ekranında \"İşlem\" anahtarı kapalı; açana kadar siparişler panelden yönetilir");
        if (Mantik(kayit, "satisaAcik") == false)
            sonuc.Add("restoran şu an satışa kapalı");
        else if (Mantik(kayit, "calismaSaatinde") == false)
            sonuc.Add("şu an çalışma saatleri dışında (sipariş gelmez)");
        // For example: "Bağlantı başarılı. Restoran: X (ID 12); restoran şu an satışa kapalı.".
        return string.Join("; ", sonuc) + ".";
    }

    public async Task<int> MagazaDurumuAyarlaAsync(PlatformAyari ayar, bool acik, CancellationToken ct = default)
    {
        using var d = await CagriAsync(ayar, HttpMethod.Post, "magaza", new { acik }, ct);
        // Returns 1 once the relay accepts the change; any failure has already thrown in
        // CagriAsync.
        return 1;
    }

    /// <summary>
    /// Product management goes through the relay's "menu" and "urun-durum" endpoints below.
    /// </summary>
    public bool UrunYonetimiVar => true;

    public async Task<IReadOnlyList<OnlineMenuKategori>> MenuGetirAsync(PlatformAyari ayar, CancellationToken ct = default)
    {
        using var d = await CagriAsync(ayar, HttpMethod.Get, "menu", null, ct);
        return MenuyuCevir(d.RootElement);
    }

    public async Task UrunDurumuAyarlaAsync(PlatformAyari ayar, string urunKimligi, bool acik, CancellationToken ct = default)
    {
        using var d = await CagriAsync(ayar, HttpMethod.Post, "urun-durum",
                                       new { kimlik = urunKimligi, acik }, ct);
    }

    /// <summary>
    /// A non-object root or a missing category array gives an empty list. Products without kimlik
    /// are skipped, a product's name falls back to its id, and its open flag defaults to false.
    /// Categories left with no products are omitted, and an unnamed category becomes "Diğer".
    /// </summary>
    public static IReadOnlyList<OnlineMenuKategori> MenuyuCevir(JsonElement kok)
    {
        var liste = new List<OnlineMenuKategori>();
        if (kok.ValueKind != JsonValueKind.Object ||
            !kok.TryGetProperty("kategoriler", out var kategoriler) ||
            kategoriler.ValueKind != JsonValueKind.Array)
            return liste;
        foreach (var k in kategoriler.EnumerateArray())
        {
            var urunler = new List<OnlineMenuUrun>();
            if (k.TryGetProperty("urunler", out var dizi) && dizi.ValueKind == JsonValueKind.Array)
                foreach (var u in dizi.EnumerateArray())
                {
                    var kimlik = Metin(u, "kimlik");
                    if (string.IsNullOrWhiteSpace(kimlik)) continue;
                    urunler.Add(new OnlineMenuUrun(kimlik, Metin(u, "ad") ?? kimlik, Mantik(u, "acik") ?? false));
                }
            if (urunler.Count > 0) liste.Add(new OnlineMenuKategori(Metin(k, "ad") ?? "Diğer", urunler));
        }
        return liste;
    }

    // ---------------------------------------------------------------------
    // JSON yardımcıları
    // ---------------------------------------------------------------------

    private static JsonElement Nesne(JsonElement e, string alan) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(alan, out var v) && v.ValueKind == JsonValueKind.Object
            ? v : default;

    /// <summary>
    /// Like the other readers, this returns null for the default element Nesne produces, so nested
    /// lookups need no checks. Numbers come back as raw text, so an id of 42 becomes "42".
    /// </summary>
    private static string? Metin(JsonElement e, string alan)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(alan, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        };
    }

    private static long? Sayi(JsonElement e, string alan)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(alan, out var v)) return null;
        // A whole number is read directly. A fractional one such as 12.9 is truncated to 12, and a
        // numeric string such as "150" is parsed to 150. Any other kind gives null.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var i)) return i;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return (long)d;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s)) return s;
        return null;
    }

    /// <summary>
    /// Reads amountAsPenny from a price object, so 12550 becomes 125.50. A missing object or field
    /// gives null, which lets the caller fall back to another price.
    /// </summary>
    private static decimal? Kurus(JsonElement e) => Sayi(e, "amountAsPenny") is { } v ? v / 100m : null;

    private static bool? Mantik(JsonElement e, string alan)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(alan, out var v)) return null;
        // Only real JSON true or false count; a string such as "true" gives null.
        return v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false : null;
    }
}
