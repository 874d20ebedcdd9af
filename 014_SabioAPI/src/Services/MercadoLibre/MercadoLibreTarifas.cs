namespace SabioAPI.Services.MercadoLibre;

using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>
/// Costos de venta que calcula Mercado Libre, tomados de su motor de precios:
/// <c>GET /sites/{site}/listing_prices</c>.
/// </summary>
public static class MercadoLibreTarifas {
    /// <summary>
    /// Keyed by category, listing type and price.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Hasta, Tarifa Valor)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cada tarifa consultada se guarda durante este tiempo.</summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromHours(6);

    /// <summary>
    /// Lo que devuelve el endpoint: <see cref="Cargo"/> es <c>sale_fee_amount</c>; los demás campos
    /// salen de <c>sale_fee_details</c>.
    /// </summary>
    public readonly record struct Tarifa(
        decimal Cargo,
        decimal? Porcentaje,
        decimal Fijo,
        decimal? Ml,
        decimal? Cuotas
    );

    public static async Task<Tarifa> TarifaAsync(MercadoLibreApi api, decimal precio, string categoria, string tipo, CancellationToken ct) {
        string monto = decimal.Round(precio, 2).ToString(CultureInfo.InvariantCulture);
        // Price is rounded to cents before building the key, so 100.004 and 100 share one cached
        // answer; the key ignores case because the dictionary compares it with OrdinalIgnoreCase.
        string clave = $"{categoria}|{tipo}|{monto}";

        // An entry past its expiry is not removed here; it stays until the same key is fetched
        // again and overwritten.
        if (Cache.TryGetValue(clave, out (DateTime Hasta, Tarifa Valor) previo) && previo.Hasta > DateTime.UtcNow) {
            return previo.Valor;
        }

        JsonNode? raiz = await api.LeerAsync(
            $"sites/MLA/listing_prices?price={monto}&category_id={Uri.EscapeDataString(categoria)}&listing_type_id={tipo}", ct
        );
        // The endpoint may answer with an array or a single object; only the first element of an
        // array is used, and an empty array leaves every field at its default.
        JsonNode? entrada = raiz is JsonArray lista ? lista.FirstOrDefault() : raiz;
        JsonNode? detalle = entrada?["sale_fee_details"];

        // A missing amount or fixed fee becomes 0.
        var valor = new Tarifa(
            Cargo: MercadoLibreApp.Numero(entrada?["sale_fee_amount"]) ?? 0m,
            Porcentaje: MercadoLibreApp.Numero(detalle?["percentage_fee"]),
            Fijo: MercadoLibreApp.Numero(detalle?["fixed_fee"]) ?? 0m,
            Ml: MercadoLibreApp.Numero(detalle?["meli_percentage_fee"]),
            Cuotas: MercadoLibreApp.Numero(detalle?["financing_add_on_fee"])
        );

        Cache[clave] = (DateTime.UtcNow + Vigencia, valor);
        return valor;
    }
}
