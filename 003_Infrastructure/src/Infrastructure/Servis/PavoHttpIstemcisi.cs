/*
 * Drives a local payment-device service over HTTP and reports outcomes as PosSonucu instead of
 * throwing for caught network errors and timeouts. ServisKontrolAsync only checks, within 5
 * seconds, that the service serves its swagger document. SatisAsync posts the sale items and waits
 * up to a caller-given number of seconds, because the service replies only after the device
 * finishes. Yorumla then reads the reply's status and loosely shaped JSON body into success or
 * failure with a message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PrileNix.Application.Servisler;

namespace PrileNix.Infrastructure;

/// <summary>
/// Cihaza kurulu PosWindowsService ile konuşur<see href="https://servicedocs.pavoapp.com/windows-service-api-main/windows-service/complete-sale">(dokümantasyon)</see>.
/// Akış: POST /complete-sale → cihaz işlemi bitirene kadar bekler → yanıt. Bu sınıf yalnızca
/// HTTP ve ağ hatalarını çevirir.
/// </summary>
public sealed class PavoHttpIstemcisi : IPosIstemcisi
{
    /// <summary>
    /// Shared across all calls with its own timeout disabled; each method sets its deadline through
    /// a linked token instead.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<PosSonucu> ServisKontrolAsync(string servisUrl, CancellationToken ct = default)
    {
        try
        {
            using var zaman = CancellationTokenSource.CreateLinkedTokenSource(ct);
            zaman.CancelAfter(TimeSpan.FromSeconds(5));
            // Fetching the swagger document proves only that the service is listening, not that
            // the device itself works.
            using var yanit = await Http.GetAsync(servisUrl + "/swagger/v1/swagger.json", zaman.Token);
            return yanit.IsSuccessStatusCode
                ? new PosSonucu(true, "Servis çalışıyor. (Cihazın kendisi bu testte denenmez.)")
                : new PosSonucu(false, $"Servis yanıt verdi ama hata döndü ({(int)yanit.StatusCode}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return new PosSonucu(false, "Servise ulaşılamadı. PosWindowsService çalışıyor mu?");
        }
    }

    public async Task<PosSonucu> SatisAsync(string servisUrl, int zamanAsimiSn, PosSatisIstegi istek, CancellationToken ct = default)
    {
        // Maps each item to the service's JSON field names; notes is always sent as null.
        var govde = new
        {
            payloadId = istek.OdemeKodu,
            items = istek.Kalemler
                .Select(k => new { id = k.Id, name = k.Ad, price = k.Fiyat, amount = k.Adet, vatRate = k.Kdv })
                .ToList(),
            notes = (string?)null,
        };

        try
        {
            using var zaman = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The wait is the caller's choice, e.g. 90 means the request is abandoned after 90
            // seconds.
            zaman.CancelAfter(TimeSpan.FromSeconds(zamanAsimiSn));
            using var yanit = await Http.PostAsJsonAsync(servisUrl + "/complete-sale", govde, zaman.Token);
            var metin = await yanit.Content.ReadAsStringAsync(zaman.Token);
            return Yorumla(yanit.IsSuccessStatusCode, (int)yanit.StatusCode, metin);
        }
        catch (TaskCanceledException)
        {
            // The device may already have completed the sale even though no reply arrived, so the
            // message asks the user to check before resending.
            return new PosSonucu(false, "Cihazdan yanıt gelmedi (zaman aşımı). Fişin çıkıp çıkmadığını cihazdan kontrol edin; tekrar göndermeden önce emin olun.");
        }
        catch (HttpRequestException)
        {
            return new PosSonucu(false, "Pavo servisine ulaşılamadı (PosWindowsService çalışmıyor olabilir).");
        }
    }

    /// <summary>
    /// Starts from the HTTP status, and body flags can only turn a success into a failure, never
    /// the reverse.
    /// </summary>
    private static PosSonucu Yorumla(bool httpTamam, int kod, string metin)
    {
        string? mesaj = null;
        bool hatali = !httpTamam;

        try
        {
            using var belge = JsonDocument.Parse(metin);
            if (belge.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var ozellik in belge.RootElement.EnumerateObject())
                {
                    // Names are lowercased, so "hasError", "HasError" and "haserror" all match.
                    switch (ozellik.Name.ToLowerInvariant())
                    {
                        case "haserror" when ozellik.Value.ValueKind == JsonValueKind.True:
                            hatali = true;
                            break;
                        case "success" when ozellik.Value.ValueKind == JsonValueKind.False:
                            hatali = true;
                            break;
                        // The first string "message" or "error" wins. If "errors" comes earlier in
                        // the object, its first element is taken instead, because later matches
                        // require mesaj to still be null.
                        case "message" or "error"
                            when ozellik.Value.ValueKind == JsonValueKind.String && mesaj is null:
                            mesaj = ozellik.Value.GetString();
                            break;
                        case "errors" when ozellik.Value.ValueKind == JsonValueKind.Array
                            && ozellik.Value.GetArrayLength() > 0:
                            hatali = true;
                            // ToString gives the text of a string element, or the raw JSON of an
                            // object element.
                            mesaj ??= ozellik.Value[0].ToString();
                            break;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Gövde JSON değilse HTTP koduna ve ham metne düşülecek.
        }

        // If nothing was found, the raw body becomes the message, cut to 200 characters; a blank
        // body leaves it null.
        mesaj ??= string.IsNullOrWhiteSpace(metin) ? null : metin.Length > 200 ? metin[..200] : metin;

        // For example, a 500 with an empty body gives "Cihaz işlemi reddetti (500).", and a 200
        // with an empty body gives "Tamamlandı".
        return hatali
            ? new PosSonucu(false, mesaj ?? $"Cihaz işlemi reddetti ({kod}).")
            : new PosSonucu(true, mesaj ?? "Tamamlandı");
    }
}
