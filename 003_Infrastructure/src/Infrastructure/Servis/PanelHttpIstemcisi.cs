/*
 * Talks to the remote panel over HTTP. It sends device summaries and details, asks for a pairing
 * code, checks the connection, activates with a code and manages panel users. Each call builds a
 * request, mostly through Istek, which joins the base address and path and adds a Bearer key, then
 * hands it to CalistirAsync. CalistirAsync applies a 15-second limit on top of the caller's token
 * and turns failure statuses, timeouts and network errors into UygulamaHatasi with user-facing
 * messages. Methods that need data parse the body with JsonDocument, use defaults for missing
 * fields and turn malformed JSON into UygulamaHatasi.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;

namespace PrileNix.Infrastructure;

/// <summary>
/// Cihazdaki özeti panele gönderir. İstemci paylaşılan tek bir HttpClient tutar (her istek
/// için yeni soket açmamak için); bu sınıf yalnız tel konuşmasıdır.
/// </summary>
public sealed class PanelHttpIstemcisi : IPanelIstemcisi
{
    /// <summary>
    /// HttpClient's own timeout is switched off, so the only deadline is the linked token built in
    /// CalistirAsync, and a caller's token can still cancel at any time.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Covers both sending the request and reading the response body, because CalistirAsync uses
    /// one token for both steps.
    /// </summary>
    private static readonly TimeSpan ZamanAsimi = TimeSpan.FromSeconds(15);

    private static HttpRequestMessage Istek(HttpMethod yontem, string adres, string yol, string anahtar, string? json = null)
    {
        // Trimming the trailing slash avoids a double slash, e.g. "panel/" + "/sync/durum" becomes
        // "panel/sync/durum".
        var istek = new HttpRequestMessage(yontem, adres.TrimEnd('/') + yol);
        // The key is trimmed so a pasted key with surrounding spaces or a newline still
        // authenticates.
        istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", anahtar.Trim());
        // A body is attached only when JSON is given; GET calls such as KontrolEtAsync send none.
        if (json is not null)
            istek.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return istek;
    }

    public async Task GonderAsync(string adres, string anahtar, string json, CancellationToken ct = default)
    {
        // Only failures matter here; a successful response body is read by CalistirAsync but
        // discarded.
        using var istek = Istek(HttpMethod.Post, adres, "/sync/durum", anahtar, json);
        await CalistirAsync(istek, ct);
    }

    public async Task DetayGonderAsync(string adres, string anahtar, string json, CancellationToken ct = default)
    {
        using var istek = Istek(HttpMethod.Post, adres, "/sync/detay", anahtar, json);
        await CalistirAsync(istek, ct);
    }

    public async Task<PanelEslestirme> EslestirmeKoduAsync(string adres, string anahtar, CancellationToken ct = default)
    {
        // An empty JSON object is sent so the POST carries a JSON content type even without
        // fields.
        using var istek = Istek(HttpMethod.Post, adres, "/sync/eslestir", anahtar, "{}");
        var metin = await CalistirAsync(istek, ct);
        try
        {
            using var belge = JsonDocument.Parse(metin);
            var kod = belge.RootElement.TryGetProperty("kod", out var kodEl) ? kodEl.GetString() : null;
            // If "saniye" is missing or not a 32-bit integer, the code is taken as valid for 300
            // seconds.
            var saniye = belge.RootElement.TryGetProperty("saniye", out var saEl) && saEl.TryGetInt32(out var s) ? s : 300;
            // A missing, null or blank "kod" is an error even when the HTTP status was a success.
            if (string.IsNullOrWhiteSpace(kod))
                throw new UygulamaHatasi("Panel eşleştirme kodu vermedi.");
            return new PanelEslestirme(kod, saniye);
        }
        catch (JsonException)
        {
            throw new UygulamaHatasi("Panel beklenmeyen bir yanıt verdi.");
        }
    }

    public async Task<PanelKontrolu> KontrolEtAsync(string adres, string anahtar, CancellationToken ct = default)
    {
        using var istek = Istek(HttpMethod.Get, adres, "/sync/kontrol", anahtar);
        var metin = await CalistirAsync(istek, ct);
        try
        {
            using var belge = JsonDocument.Parse(metin);
            var ad = belge.RootElement.TryGetProperty("ad", out var adEl) ? adEl.GetString() : null;
            var telefon = belge.RootElement.TryGetProperty("telefonSayisi", out var telEl) && telEl.TryGetInt32(out var t) ? t : 0;
            // A missing "ad" becomes an empty string, and a missing or non-integer "telefonSayisi"
            // becomes 0.
            return new PanelKontrolu(ad ?? "", telefon);
        }
        catch (JsonException)
        {
            throw new UygulamaHatasi("Panel beklenmeyen bir yanıt verdi. Adresi kontrol edin.");
        }
    }

    public async Task<PanelAktivasyonu> AktiveEtAsync(string adres, string kod, string cihaz, CancellationToken ct = default)
    {
        // The anonymous object serializes as {"kod":…,"cihaz":…} using the parameter names.
        var json = JsonSerializer.Serialize(new { kod, cihaz });
        // Built directly rather than through Istek, so this request carries no Authorization
        // header; the key is what the response returns.
        using var istek = new HttpRequestMessage(HttpMethod.Post, adres.TrimEnd('/') + "/aktivasyon")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        // With sunucuMesaji set, a 4xx reply carrying a short "hata" text shows that text instead
        // of the generic status message.
        var metin = await CalistirAsync(istek, ct, sunucuMesaji: true);
        try
        {
            using var belge = JsonDocument.Parse(metin);
            var ad = belge.RootElement.TryGetProperty("ad", out var adEl) ? adEl.GetString() : null;
            var anahtar = belge.RootElement.TryGetProperty("anahtar", out var anEl) ? anEl.GetString() : null;
            // A success response without a usable "anahtar" is still treated as failed activation.
            if (string.IsNullOrWhiteSpace(anahtar))
                throw new UygulamaHatasi("Panel anahtar vermedi.");
            return new PanelAktivasyonu(ad ?? "", anahtar);
        }
        catch (JsonException)
        {
            throw new UygulamaHatasi("Panel beklenmeyen bir yanıt verdi. İnternet bağlantısını kontrol edip tekrar deneyin.");
        }
    }

    // ---- Kullanıcı üyeleri ------------------------------------------------------------------

    private static HttpRequestMessage KullaniciIstegi(
        HttpMethod yontem, string adres, string yol, string anahtar, object? govde = null)
        => Istek(yontem, adres, yol, anahtar, govde is null ? null : JsonSerializer.Serialize(govde));

    public async Task<IReadOnlyList<PanelKullanicisi>> KullanicilariListeleAsync(
        string adres, string anahtar, CancellationToken ct = default)
    {
        using var istek = KullaniciIstegi(HttpMethod.Get, adres, "/sync/kullanicilar", anahtar);
        var metin = await CalistirAsync(istek, ct, sunucuMesaji: true);
        try
        {
            using var belge = JsonDocument.Parse(metin);
            var liste = new List<PanelKullanicisi>();
            // A missing or non-array "kullanicilar" yields an empty list rather than an error.
            if (belge.RootElement.TryGetProperty("kullanicilar", out var kul)
                && kul.ValueKind == JsonValueKind.Array)
            {
                foreach (var k in kul.EnumerateArray())
                {
                    // Any missing or non-string field reads as "", so a numeric id, for example,
                    // arrives as an empty id.
                    string yazi(string ad)
                        => k.TryGetProperty(ad, out var e) && e.ValueKind == JsonValueKind.String
                            ? e.GetString() ?? ""
                            : "";
                    // sonGiris is set only for a JSON number that fits in Int64; a string or a
                    // fractional value gives null.
                    long? sonGiris = k.TryGetProperty("sonGiris", out var sg)
                        && sg.ValueKind == JsonValueKind.Number && sg.TryGetInt64(out var z) ? z : null;
                    // Only the JSON literal true counts as active; "true" as a string or 1 reads
                    // as inactive.
                    var aktif = k.TryGetProperty("aktif", out var ak) && ak.ValueKind == JsonValueKind.True;
                    liste.Add(new PanelKullanicisi(yazi("id"), yazi("eposta"), yazi("ad"), aktif, sonGiris));
                }
            }
            return liste;
        }
        catch (JsonException)
        {
            throw new UygulamaHatasi("Panel beklenmeyen bir yanıt verdi.");
        }
    }

    /// <summary>
    /// Shared parser for the add and reinvite replies. davetGonderildi is true only for a literal
    /// true, and uyari stays null unless it is a string.
    /// </summary>
    private static PanelKullaniciSonucu SonucOku(string metin)
    {
        try
        {
            using var belge = JsonDocument.Parse(metin);
            var davet = belge.RootElement.TryGetProperty("davetGonderildi", out var dv)
                && dv.ValueKind == JsonValueKind.True;
            var uyari = belge.RootElement.TryGetProperty("uyari", out var uy)
                && uy.ValueKind == JsonValueKind.String
                ? uy.GetString()
                : null;
            return new PanelKullaniciSonucu(davet, uyari);
        }
        catch (JsonException) { throw new UygulamaHatasi("Panel beklenmeyen bir yanıt verdi."); }
    }

    public async Task<PanelKullaniciSonucu> KullaniciEkleAsync(
        string adres, string anahtar, string eposta, string ad, CancellationToken ct = default)
    {
        // The anonymous {eposta, ad} object is serialized to the JSON body by KullaniciIstegi.
        using var istek = KullaniciIstegi(HttpMethod.Post, adres, "/sync/kullanici", anahtar, new { eposta, ad });
        return SonucOku(await CalistirAsync(istek, ct, sunucuMesaji: true));
    }

    public async Task<PanelKullaniciSonucu> DavetiYenileAsync(
        string adres, string anahtar, string id, CancellationToken ct = default)
    {
        using var istek = KullaniciIstegi(HttpMethod.Post, adres, "/sync/kullanici/davet", anahtar, new { id });
        return SonucOku(await CalistirAsync(istek, ct, sunucuMesaji: true));
    }

    public async Task KullaniciSilAsync(
        string adres, string anahtar, string id, CancellationToken ct = default)
    {
        // Deletion is a POST with the id in the body; nothing from the reply is used.
        using var istek = KullaniciIstegi(HttpMethod.Post, adres, "/sync/kullanici/sil", anahtar, new { id });
        await CalistirAsync(istek, ct, sunucuMesaji: true);
    }

    public async Task OturumlariKapatAsync(string adres, string anahtar, CancellationToken ct = default)
    {
        // Without sunucuMesaji, any failure shows the status-code text from HataMetni.
        using var istek = Istek(HttpMethod.Post, adres, "/sync/oturumlari-kapat", anahtar, "{}");
        await CalistirAsync(istek, ct);
    }

    /// <summary>
    /// The specific codes are matched before the range. For example, 502 hits the &gt;= 500 arm,
    /// while 418 falls through to the default that includes the number.
    /// </summary>
    public static string HataMetni(int kod) => kod switch
    {
        401 => "Gönderim anahtarı hatalı. Size verilen anahtarı olduğu gibi yazın.",
        403 => "Bu işletmenin lisansı kapatılmış. Kanso POS ile iletişime geçin.",
        404 => "Panel adresi bulunamadı. Adresi kontrol edin.",
        413 => "Özet çok büyük geldi, panel kabul etmedi.",
        >= 500 => "Panel şu an geçici bir hata veriyor. Birkaç dakika sonra kendiliğinden yeniden denenir.",
        _ => $"Panel isteği reddetti ({kod}).",
    };

    /// <summary>
    /// Returns the server's "hata" text only when it is non-blank and at most 300 characters. A
    /// non-JSON body or an overlong message gives null, so the caller falls back to HataMetni.
    /// </summary>
    private static string? SunucuHatasi(string metin)
    {
        try
        {
            using var belge = JsonDocument.Parse(metin);
            var hata = belge.RootElement.TryGetProperty("hata", out var el) ? el.GetString() : null;
            return string.IsNullOrWhiteSpace(hata) || hata.Length > 300 ? null : hata;
        }
        catch (JsonException) { return null; }
    }

    private static async Task<string> CalistirAsync(HttpRequestMessage istek, CancellationToken ct, bool sunucuMesaji = false)
    {
        try
        {
            // The linked source cancels either when the caller cancels or when ZamanAsimi elapses,
            // whichever comes first.
            using var zaman = CancellationTokenSource.CreateLinkedTokenSource(ct);
            zaman.CancelAfter(ZamanAsimi);
            using var yanit = await Http.SendAsync(istek, zaman.Token);
            // The body is read before the status is checked because error handling may need the
            // server's message.
            var metin = await yanit.Content.ReadAsStringAsync(zaman.Token);
            if (yanit.IsSuccessStatusCode)
                return metin;
            // A server message is used only when requested, the status is 4xx and SunucuHatasi
            // finds text. For example, 409 with {"hata":"…"} shows that text, while a 500 always
            // gets the generic message.
            if (sunucuMesaji && (int)yanit.StatusCode is >= 400 and < 500 && SunucuHatasi(metin) is { } ileti)
                throw new UygulamaHatasi(ileti);
            throw new UygulamaHatasi(HataMetni((int)yanit.StatusCode));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new UygulamaHatasi("Panele ulaşılamadı (zaman aşımı). İnternet bağlantısını kontrol edin.");
        }
        catch (HttpRequestException)
        {
            throw new UygulamaHatasi("Panele ulaşılamadı. İnternet bağlantısını ve adresi kontrol edin.");
        }
    }
}
