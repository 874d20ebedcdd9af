/*
 * Builds the catalog settings used for one turn from the "Catalogo" screen parameters. Each key
 * that is missing, blank or unparsable falls back to a fixed default. Local helpers trim the raw
 * text, treat blank as absent, and parse it with the invariant culture. With a known client, the
 * `ReglaXCategoria` rule for the client's category can replace the list, voucher, deposit and
 * valuation. An unknown contact gets the policy's `ListaDesconocidos` instead of any configured
 * list. The result is an immutable record.
 */
namespace SabioAPI.RalbeTia.WhatsAppIA;

using System.Globalization;
using global::RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using SabioAPI.Services.WhatsAppIA;
using QuataTia.Calculators;
using QuataTia.DTOs.WhatsAppIA;
using SabioAPI.RalbeTia.Tools;

/// <summary>Parámetros de catálogo: qué lista, depósito, moneda y semáforo de stock usa la tienda.</summary>
public sealed record WiaTienda(
    short? Lista,
    string Compro,
    short? Deposito,
    List<short>? Depositos,
    short Valuac,
    short Moneda,
    bool Semaforo,
    bool OcultaStock,
    decimal AmarilloDesde,
    decimal VerdeDesde,
    bool ValidaStock,
    string PrefijoObserv,
    short? TipoDescuentoOferta)
{
    public static readonly string[] FormulCatalogo = new[] { "Catalogo" };

    /// <summary>Lee el formulario de catálogo del marketplace con defaults seguros.</summary>
    public static async Task<WiaTienda> ResolverAsync(
        ISistemaConfigService sistema, WiaCliente? cliente, WiaPoliticaDTO politica)
    {
        var p = await PortalPropioAgente.ParametrosDePantallaAsync(sistema, FormulCatalogo);

        // Defaults apply when a key is absent or not a valid short: list 1, valuation 5, voucher
        // "PW2".
        short lista = Corto("LISTA") ?? (short)1;
        short valuac = Corto("VALUAC") ?? (short)5;
        string compro = Get("Compro") ?? "PW2";
        // A deposit of zero or less counts as no deposit.
        short? deposito = Corto("DEPOSITO") is { } d && d > 0 ? d : null;
        // "3;5 x/0" splits into "3", "5", "x" and "0". Unparsable and zero entries become 0 and
        // are dropped, leaving [3, 5].
        var depositos = Get("DEPOSITOS")?.Split(new[] { ';', '|', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => short.TryParse(x, out var n) ? n : (short)0).Where(n => n > 0).ToList();
        // An empty list is turned into null, so consumers only ever see null or a non-empty list.
        if (depositos is { Count: 0 }) depositos = null;

        // Con cliente identificado, la regla por categoría puede pisar lista, comprobante, depósito y valuación.
        short? listaEfectiva;
        if (cliente is not null)
        {
            // The configured list feeds the rule, but only the rule's result is kept as the
            // effective list.
            var efectivos = ReglaXCategoriaHelper.Resolver(Get("ReglaXCategoria"), cliente.Catego,
                lista, compro, deposito, valuac, null);
            listaEfectiva = efectivos.Lista; compro = efectivos.Compro; deposito = efectivos.Deposito; valuac = efectivos.Valuac;
            if (efectivos.DepositoForzadoPorRegla)
            {
                // When the rule forces a deposit, the multi-deposit list is cleared so that the
                // forced deposit alone applies.
                depositos = null;
            }
        }
        else
        {
            // For an unknown contact the configured `LISTA` value is ignored entirely.
            listaEfectiva = politica.ListaDesconocidos;
        }

        // `OfertaValue` wins over `TIPODESCUENTO`. A result that is null, zero or negative ends up
        // as null because the `> 0` test fails.
        short? tipoDescuento = Corto("OfertaValue") ?? Corto("TIPODESCUENTO");

        return new WiaTienda(
            Lista: listaEfectiva,
            Compro: compro,
            Deposito: deposito,
            Depositos: depositos,
            Valuac: valuac,
            Moneda: Corto("MONVAL") ?? (short)1,
            Semaforo: Flag("ClienteConSemaforo", true),
            OcultaStock: Flag("ClienteOcultaStock", false),
            AmarilloDesde: Num("SemaforoStockAmarilloDesde", 1m),
            VerdeDesde: Num("SemaforoStockVerdeDesde", 2m),
            ValidaStock: Flag("ValidaElStockDisponible", false),
            PrefijoObserv: Get("PreFixObserv") ?? string.Empty,
            TipoDescuentoOferta: tipoDescuento > 0 ? tipoDescuento : null);

        string? Get(string k) => p.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        short? Corto(string k) => short.TryParse(Get(k), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var v) ? v : null;
        // Commas become dots, so "1,5" parses as 1.5. "1.000,5" becomes "1.000.5", which fails to
        // parse and falls back to the default.
        decimal Num(string k, decimal d) => decimal.TryParse(Get(k)?.Replace(',', '.'), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var v) ? v : d;
        // A missing key keeps the default. Any non-empty value outside the yes-list, such as "no"
        // or "verdadero", reads as false.
        bool Flag(string k, bool d) => Get(k)?.ToLowerInvariant() switch
        {
            "true" or "si" or "sí" or "yes" or "1" or "s" or "y" => true,
            null => d,
            _ => false,
        };
    }
}
