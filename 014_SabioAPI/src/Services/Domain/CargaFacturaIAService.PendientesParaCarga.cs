/*
 * Gathers, for a destination voucher code and account, the origin documents whose article lines
 * still have a balance to load, and prices each line from the row it was copied from when that
 * link can be resolved. The pending lines come from ReglasArticulosQuery through a DbContext
 * created for the alias. Every later lookup is an IN-list query on the given connection, run
 * through EnTandasAsync with arrays of keys, and each result is turned into a dictionary. The
 * final loop joins lines, origin headers, CTRCOM links, linked rows with their headers, and
 * article codes by key, so every lookup must finish before grouping starts.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Dapper;
using SabioAPI.Extensions;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain;

public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
{
    /// <summary>
    /// Returns the rules DTO with one origin per pending document, plus the raw pending lines. On
    /// an early exit the DTO holds only ComproDestino, and possibly ReglasDeclaradas, and the list
    /// is empty.
    /// </summary>
    public async Task<(CargaFacturaReglasDTO Reglas, List<ReglaLineaDTO> OcPendientes)> PendientesParaCargaAsync(
        string comproDestino, int cuenta, string? alias, IDbConnection db, CancellationToken ct)
    {
        CargaFacturaReglasDTO reglas = new()
        {
            ComproDestino = comproDestino
        };
        // A blank code or a non-positive account can match nothing, so no configuration read or
        // query is attempted.
        if (string.IsNullOrWhiteSpace(comproDestino) || cuenta <= 0)
        {
            return (reglas, []);
        }

        ComprobanteNoContableConfigDTO? configDestino = await _sistemaConfig
            .GetConfigComprobanteNoContableAsync(alias, comproDestino.Trim())
            .ConfigureAwait(false);
        // Without a rules text there are no origin vouchers to read, so the same empty result is
        // returned.
        if (configDestino is null || string.IsNullOrWhiteSpace(configDestino.ReglasComprobantes))
        {
            return (reglas, []);
        }

        // Declared origin codes are normalized so they compare with stored codes; for example, "
        // oc " becomes "OC".
        reglas.ReglasDeclaradas = ComprobantesReglasConsultaHelper
            .ObtenerReglasOrigen(configDestino.ReglasComprobantes, comproDestino.Trim())
            .Select(CodigoComprobanteNormaliza)
            .ToList();

        // The context is disposed when the method returns, after all queries; only the rule query
        // uses it.
        await using SabioDbContext.SabioDbContext contexto = _dbFactory.CreateDbContext(alias);
        List<ReglaLineaDTO> lineas = await ReglasArticulosQuery
            .ConsultarAsync(contexto, configDestino, new ObtenerReglasRequest
            {
                CodigoComprobante = comproDestino.Trim(),
                NroCuenta = cuenta
            }, _stockReglas)
            .ConfigureAwait(false);

        // Lines with a non-positive internal number or a zero or negative Saldo are dropped, and
        // nothing after this sees them.
        List<ReglaLineaDTO> pendientes = lineas
            .Where(l => l.Numint > 0 && l.Saldo > 0)
            .ToList();
        if (pendientes.Count == 0)
        {
            return (reglas, []);
        }

        // A line's Numero is looked up as NUMINT in MOVNOCONTABLES, so these values act as header
        // keys.
        List<int> nums = pendientes.Select(l => l.Numero).Distinct().ToList();
        // A header missing from the result is tolerated later through TryGetValue.
        Dictionary<int, CabeceraDTO> cabecerasOc = (await EnTandasAsync(
                nums,
                tanda => ConsultasDynamicHelper.ObtenerCabecerasDynamicAsync(
                    db,
                    tanda,
                    config: null!))
            .ConfigureAwait(false))
            .ToDictionary(m => m.Numint);

        // Maps each pending line's NUMINT to its CTRCOM, read from DETMOVNOCONART.
        List<int> numintsAlbaran = pendientes.Select(l => l.Numint).Distinct().ToList();
        Dictionary<int, int> albaranACotizacion = (await EnTandasAsync(
                numintsAlbaran,
                tanda => ObtenerAlbaranACotizacionNumint(db, tanda))
            .ConfigureAwait(false))
            .ToDictionary(d => d.Numint, d => d.Ctrcom);

        // Zero links and self-links are excluded here and again in the loop, so a line pointing to
        // itself keeps its own price.
        List<int> numintsCotizacion = albaranACotizacion
            .Where(kv => kv.Value > 0 && kv.Value != kv.Key)
            .Select(kv => kv.Value)
            .Distinct()
            .ToList();
        var renglonesCotizacion = await EnTandasAsync(
                numintsCotizacion,
                tanda => ObtenerRenglonesCotizacionPorNumint(db, tanda))
            .ConfigureAwait(false);
        // The Numero values of the linked rows are used as header NUMINTs to load currency and
        // rate.
        List<int> numerosCotizacion = renglonesCotizacion.Select(r => r.Numero).Distinct().ToList();
        List<AlbaranCabeceraMonedaDTO> cabeceras = await EnTandasAsync(
                numerosCotizacion,
                tanda => ObtenerCabecerasAlbaranPorNumint(db, tanda))
            .ConfigureAwait(false);
        var renglonesPorNumint = renglonesCotizacion
            .ToDictionary(r => r.Numint);
        Dictionary<int, AlbaranCabeceraMonedaDTO> cabecerasPorNumint = cabeceras
            .ToDictionary(c => c.Numint);

        // Blank codes are skipped, and trimming here matches the trimmed Codart used for the
        // lookup below.
        List<string> codArticulos = pendientes.Select(l => l.Codart.Trim()).Where(c => c.Length > 0).Distinct().ToList();
        var maestro = await EnTandasAsync(
                codArticulos,
                tanda => ObtenerCodigosArticulos(db, tanda))
            .ConfigureAwait(false);
        // Codes are grouped ignoring case after trimming, and the first row of each group wins, so
        // "ab " and "AB" collapse into one key instead of making ToDictionary throw.
        var maestroPorCodart = maestro
            .GroupBy(a => a.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // One origin is built per header NUMINT, with its header fields taken from the first line
        // of the group.
        foreach (IGrouping<int, ReglaLineaDTO> grupo in pendientes.GroupBy(l => l.Numero))
        {
            ReglaLineaDTO cabecera = grupo.First();
            // A missing header leaves cabOc null, so NrocomCrudo becomes empty and Moneda falls
            // back to 1; a null or non-positive currency also falls back to 1.
            cabecerasOc.TryGetValue(grupo.Key, out CabeceraDTO? cabOc);
            CargaFacturaOrigenPendienteDTO origen = new()
            {
                Compro = cabecera.Compro.Trim(),
                Nrocom = cabecera.Nrocom,
                NrocomCrudo = (cabOc?.Nrocom ?? string.Empty).Trim(),
                Fecha = cabecera.Fecha,
                Numero = grupo.Key,
                Moneda = cabOc?.Moneda is > 0 ? cabOc.Moneda.Value : (short)1
            };

            foreach (ReglaLineaDTO l in grupo)
            {
                // The default price is the line's own unit price net of discount, rounded to 4
                // decimals. For example, Preuni 100 with a Bonificacion of 0.15 gives 85.0000. It
                // is overwritten below when a linked row resolves.
                CargaFacturaOrigenRenglonDTO renglon = new()
                {
                    Numint = l.Numint,
                    Codart = l.Codart.Trim(),
                    Descri = l.Descri.Trim(),
                    Cantid = l.Cantid,
                    Saldo = l.Saldo,
                    Preuni = l.Preuni,
                    Descue = l.Descue,
                    Iva = l.Iva,
                    PrecioOc = decimal.Round(l.Preuni * (1m - Bonificacion(l.Descue)), 4),
                    MonedaOc = origen.Moneda
                };

                // An article not found in ARTICULOS leaves Codpro and Codbar at their DTO
                // defaults.
                if (maestroPorCodart.TryGetValue(renglon.Codart, out var maestroArt))
                {
                    renglon.Codpro = (maestroArt.Codpro ?? string.Empty).Trim();
                    renglon.Codbar = (maestroArt.Codbar ?? string.Empty).Trim();
                }

                // Every link must resolve: CTRCOM must be present and positive, must not be the
                // line itself, and both the linked row and its header must be found. Otherwise the
                // default price and currency stay.
                if (albaranACotizacion.TryGetValue(l.Numint, out int ctrcom)
                    && ctrcom > 0
                    && ctrcom != l.Numint
                    && renglonesPorNumint.TryGetValue(ctrcom, out var cotRen)
                    && cabecerasPorNumint.TryGetValue(cotRen.Numero, out AlbaranCabeceraMonedaDTO? cotCab))
                {
                    // The rate applies only to currency above 1 with a positive rate. For example,
                    // Preuni 100, Valadi 10, Moneda 2, Tasa 2 and a Bonificacion of 0.1 give 110 /
                    // 2 * 0.9 = 49.5.
                    decimal tasa = cotCab.Moneda is > 1 && cotCab.Tasa is > 0 ? cotCab.Tasa.Value : 1m;
                    renglon.PrecioOc = decimal.Round(
                        (cotRen.Preuni.GetValueOrDefault() + cotRen.Valadi.GetValueOrDefault()) / tasa
                        * (1m - Bonificacion(cotRen.Descue.GetValueOrDefault())),
                        4);
                    // The line currency follows the linked header and defaults to 1, so it may
                    // differ from origen.Moneda.
                    renglon.MonedaOc = cotCab.Moneda is > 0 ? cotCab.Moneda.Value : (short)1;
                    // Only the first linked line sets the root reference; later lines with other
                    // links do not change it.
                    if (origen.OcRaiz.Length == 0)
                    {
                        origen.OcRaiz = $"{cotCab.Compro?.Trim()} {NumeroLegibleCorto(cotCab.Nrocom)}";
                        origen.NroOcRaiz = NumeroDeNrocom(cotCab.Nrocom);
                    }
                }

                origen.Renglones.Add(renglon);
            }

            reglas.Origenes.Add(origen);
        }

        // Origins are sorted by date, oldest first, only after all of them are built.
        reglas.Origenes = reglas.Origenes.OrderBy(o => o.Fecha).ToList();
        // HaySaldo is set only here, so early returns leave it at its default.
        reglas.HaySaldo = reglas.Origenes.Count > 0;
        // pendientes is returned as filtered above, without grouping or sorting.
        return (reglas, pendientes);
    }

    // El código de comprobante como lo guarda COMPROBANTES: sin blancos y en mayúsculas.
    private static string CodigoComprobanteNormaliza(string codigo) => (codigo ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Dapper fills these row types by matching column names such as NUMINT and MONEDA to
    /// properties, and nullable members receive database nulls.
    /// </summary>
    private sealed class CabeceraDTO
    {
        public int Numint { get; set; }
        public string Nrocom { get; set; } = string.Empty;
        public short? Moneda { get; set; }
    }

    /// <summary>
    /// Header of a linked row; Moneda and Tasa drive the conversion in the pricing loop.
    /// </summary>
    private sealed class AlbaranCabeceraMonedaDTO
    {
        public int Numint { get; set; }
        public string? Compro { get; set; }
        public string Nrocom { get; set; } = string.Empty;
        public short? Moneda { get; set; }
        public decimal? Tasa { get; set; }
    }

    /// <summary>
    /// Pairs a pending line's NUMINT with the CTRCOM it references.
    /// </summary>
    private sealed class AlbaranCotizacion
    {
        public int Numint { get; set; }
        public int Ctrcom { get; set; }
    }

    /// <summary>
    /// Price parts of a linked row; nulls count as zero when the price is computed.
    /// </summary>
    private sealed class RenglonCotizacion
    {
        public int Numint { get; set; }
        public int Numero { get; set; }
        public decimal? Preuni { get; set; }
        public decimal? Valadi { get; set; }
        public decimal? Descue { get; set; }
    }

    /// <summary>
    /// Article codes keyed by CODIGO; Codpro and Codbar may be null and are trimmed to empty before
    /// use.
    /// </summary>
    private sealed class CodigosArticulo
    {
        public string Codigo { get; set; } = string.Empty;
        public string? Codpro { get; set; }
        public string? Codbar { get; set; }
    }

    /// <summary>Cabeceras (MOVNOCONTABLES) de los orígenes pendientes, por su NUMINT.</summary>
    private static class ConsultasDynamicHelper
    {
        // config: la configuración del comprobante; esta consulta no la usa (el llamador la pasa nula).
        public static async Task<List<CabeceraDTO>> ObtenerCabecerasDynamicAsync(IDbConnection db, int[] numints, object? config) =>
            (await db.QueryAsync<CabeceraDTO>("SELECT NUMINT, NROCOM, MONEDA FROM MOVNOCONTABLES WHERE NUMINT IN @numints", new { numints }).ConfigureAwait(false)).ToList();
    }

    // El renglón de origen (CTRCOM) de cada renglón pendiente.
    private static async Task<List<AlbaranCotizacion>> ObtenerAlbaranACotizacionNumint(IDbConnection db, int[] numints) =>
        (await db.QueryAsync<AlbaranCotizacion>("SELECT NUMINT, CTRCOM FROM DETMOVNOCONART WHERE NUMINT IN @numints", new { numints }).ConfigureAwait(false)).ToList();

    // Los renglones de la cotización/OC por su NUMINT, con su precio.
    private static async Task<List<RenglonCotizacion>> ObtenerRenglonesCotizacionPorNumint(IDbConnection db, int[] numints) =>
        (await db.QueryAsync<RenglonCotizacion>("SELECT NUMINT, NUMERO, PREUNI, VALADI, DESCUE FROM DETMOVNOCONART WHERE NUMINT IN @numints", new { numints }).ConfigureAwait(false)).ToList();

    // Las cabeceras de esas cotizaciones/OC, con su moneda y tasa.
    private static async Task<List<AlbaranCabeceraMonedaDTO>> ObtenerCabecerasAlbaranPorNumint(IDbConnection db, int[] numints) =>
        (await db.QueryAsync<AlbaranCabeceraMonedaDTO>("SELECT NUMINT, COMPRO, NROCOM, MONEDA, TASA FROM MOVNOCONTABLES WHERE NUMINT IN @numints", new { numints }).ConfigureAwait(false)).ToList();

    // Código del proveedor y de barras de los artículos.
    private static async Task<List<CodigosArticulo>> ObtenerCodigosArticulos(IDbConnection db, string[] codigos) =>
        (await db.QueryAsync<CodigosArticulo>("SELECT CODIGO, CODPRO, CODBAR FROM ARTICULOS WHERE CODIGO IN @codigos", new { codigos }).ConfigureAwait(false)).ToList();
}
