/*
 * Validates and looks up data for non-accounting vouchers (comprobantes no contables) in a
 * per-tenant database. The public methods read the tenant from the "Alias" claim of the current
 * user and open a context for it. The private helpers all take a context the caller already holds.
 * Article-filter errors go out through an addError callback, while the origin-balance check
 * returns its first message as a string, null when every group passes. Two further helpers derive
 * internal-tax data per line: a percentage lookup by article, and the saved amounts rebuilt from
 * the header total.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using SabioAPI.Services.Comprobantes;
using QuataTia;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.Data;
using System.Data.Common;

namespace SabioAPI.Services.Domain;
#nullable enable

/// <summary>
/// Servicio para comprobantes no contables
/// </summary>
public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
{
    /// <summary>
    /// Runs the query text stored in filtroArt.Memo1 on the context's own connection and collects
    /// its "codigo" values into a case-insensitive set. It then requires every line's trimmed
    /// Codart to be in that set. It stops after the first error, and every error is reported
    /// against the "lineas" field.
    /// </summary>
    private static async Task ValidarFiltroArticulosAsync(
        SabioDbContext.SabioDbContext db,
        ParametrosModel filtroArt,
        List<GrabarNoConLineaDTO> lineas,
        Action<string, string, string> addError)
    {
        try
        {
            var codigosPermitidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var connection = db.Database.GetDbConnection();

            // The connection belongs to the context, so it is opened here only when the context
            // has not opened it already.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = filtroArt.Memo1;

            await using var reader = await cmd.ExecuteReaderAsync();

            // The column is found by name, ignoring case. If the query has no such column, no line
            // is checked and a configuration error is reported.
            var codigoOrdinal = -1;
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), "codigo", StringComparison.OrdinalIgnoreCase))
                {
                    codigoOrdinal = i;
                    break;
                }
            }

            if (codigoOrdinal < 0)
            {
                addError("Configuración FILTROART inválida: falta columna codigo.", "lineas", "lineas");
                return;
            }

            while (await reader.ReadAsync())
            {
                if (reader.IsDBNull(codigoOrdinal))
                {
                    continue;
                }

                // GetString throws if the column is not text; the catch below turns that into the
                // generic error message.
                var codigo = reader.GetString(codigoOrdinal).Trim();
                if (!string.IsNullOrEmpty(codigo))
                {
                    codigosPermitidos.Add(codigo);
                }
            }

            foreach (var linea in lineas)
            {
                if (string.IsNullOrWhiteSpace(linea.Codart)) continue;

                var codart = linea.Codart.Trim();
                // Trimming plus the OrdinalIgnoreCase set means a line " a1 " passes when the
                // query returned "A1", while "B2" fails.
                if (!codigosPermitidos.Contains(codart))
                {
                    // A non-blank Texto2 replaces the default message, so the custom text does not
                    // name the offending article.
                    var mensaje = !string.IsNullOrWhiteSpace(filtroArt.Texto2)
                        ? filtroArt.Texto2.Trim()
                        : $"El artículo {codart} no puede ser cargado en este tipo de comprobante.";

                    addError(mensaje, "lineas", "lineas");
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ValidarFiltroArticulosAsync");
            addError("Error al validar filtro de artículos del comprobante.", "lineas", "lineas");
        }
    }

    private static async Task<string?> ValidarDepositosUbicacionesAsync(
        SabioDbContext.SabioDbContext db,
        List<GrabarNoConLineaDTO> lineas,
        short depositoCab)
    {
        return null;
    }

    /// <summary>
    /// Datos de la cuenta para la cabecera: domicilio, condición de IVA, saldo, límite, vendedor y
    /// estado de habilitación, más los pedidos pendientes de facturar. Null si la cuenta no existe.
    /// </summary>
    public async Task<NoConCuentaInfoDTO?> ObtenerCuentaInfoNoConAsync(int cuentaId)
    {
        try
        {
            // The claim value is lowercased before choosing the tenant database. With no alias,
            // the method returns null, the same result as an unknown account.
            var alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
            if (string.IsNullOrEmpty(alias))
                return null;

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var c = await db.Cuentas.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == cuentaId);
            if (c == null)
                return null;

            // Locality, VAT regime and salesperson are separate lookups. A missing row leaves the
            // name empty instead of failing the whole call.
            var localidad = await db.Localidades.AsNoTracking().Where(l => l.Numero == c.Locali).Select(l => l.Nombre).FirstOrDefaultAsync();
            var regiva = await db.Regiva.AsNoTracking().FirstOrDefaultAsync(r => r.Numero == c.Regiva);
            var vendedor = await db.Vendedores.AsNoTracking().Where(v => v.Numero == c.Vended).Select(v => v.Nombre).FirstOrDefaultAsync();

            var info = new NoConCuentaInfoDTO
            {
                Cuit = c.Cuit?.Trim() ?? string.Empty,
                Domicilio = c.Domici?.Trim() ?? string.Empty,
                Localidad = localidad?.Trim() ?? string.Empty,
                CondicionIva = regiva?.Nombre?.Trim() ?? string.Empty,
                DiscriminaIva = regiva?.Disiva ?? true,
                Saldo = c.Saldo ?? 0m,
                LimiteCuenta = c.Limcta ?? 0m,
                Numer1 = c.Numer1 ?? 0,
                Numer2 = c.Numer2 ?? 0,
                Vended = c.Vended,
                NombreVendedor = vendedor?.Trim() ?? string.Empty,
                Deshabilitada = c.Habili == true,
                CausaDeshabilitada = c.Causa,
                PedidosPendientesDeFacturar = await ObtenerPedidosPendientesDeFacturarAsync(cuentaId)
            };
            // Empty parts are dropped: "Calle 1" with no locality gives "Calle 1", and with
            // "Rosario" gives "Calle 1, Rosario".
            info.DomicilioCompleto = string.Join(", ", new[] { info.Domicilio, info.Localidad }.Where(x => x.Length > 0));
            return info;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en ObtenerCuentaInfoNoConAsync");
            return null;
        }
    }

    /// <summary>
    /// Lines with Ctrcom &lt;= 0 and a positive origin asiento and renglón are grouped by that pair
    /// and checked against accounting balances. Lines with Ctrcom &gt; 0 are grouped by Ctrcom and
    /// checked against non-accounting balances. Other lines are not checked, and the first group
    /// found over its balance returns the message.
    /// </summary>
    private static async Task<string?> ValidarSaldoOrigenesReglaAsync(
        SabioDbContext.SabioDbContext db,
        string codigoComprobante,
        IReadOnlyCollection<GrabarNoConLineaDTO> lineas)
    {
        var gruposCo = lineas
            .Where(l => l.Ctrcom <= 0 && l.OrigenAsient > 0 && l.OrigenReglon > 0)
            .GroupBy(l => (l.OrigenAsient, l.OrigenReglon))
            .ToList();

        if (gruposCo.Count > 0)
        {
            var saldos = await SaldoOrigenReglaHelper.SaldosContablesAsync(
                db, codigoComprobante, gruposCo.Select(g => g.Key.OrigenAsient).ToList());

            foreach (var grupo in gruposCo)
            {
                // Quantities add up across lines sharing an origin. For example, lines of 3 and 4
                // against a balance of 5 apply 7 and fail. A key missing from the balances reads
                // as 0, so any positive quantity fails.
                var aplicado = grupo.Sum(l => l.Cantid);
                var saldo = saldos.GetValueOrDefault((grupo.Key.OrigenAsient, grupo.Key.OrigenReglon));
                if (aplicado > saldo)
                {
                    return MensajeSaldoOrigen(grupo.First().Codart, saldo, aplicado);
                }
            }
        }

        var gruposNc = lineas
            .Where(l => l.Ctrcom > 0)
            .GroupBy(l => l.Ctrcom)
            .ToList();

        if (gruposNc.Count > 0)
        {
            var saldos = await SaldoOrigenReglaHelper.SaldosNoContablesAsync(
                db, gruposNc.Select(g => g.Key).ToList(), null);

            foreach (var grupo in gruposNc)
            {
                var aplicado = grupo.Sum(l => l.Cantid);
                var saldo = saldos.GetValueOrDefault(grupo.Key);
                if (aplicado > saldo)
                {
                    return MensajeSaldoOrigen(grupo.First().Codart, saldo, aplicado);
                }
            }
        }

        return null;
    }

    private static async Task<string?> ValidarReferenciasNoConAsync(
        SabioDbContext.SabioDbContext db,
        ComprobanteNoContableConfigDTO config,
        GrabarNoConCabeceraDTO cab,
        IReadOnlyCollection<GrabarNoConLineaDTO> lineas)
    {
        return null;
    }

    private static async Task<Dictionary<string, decimal>> PorcentajesImpIntAsync(
        SabioDbContext.SabioDbContext db, IEnumerable<GrabarNoConLineaDTO> lineas)
    {
        // Only lines with a positive Impint and a non-blank Codart ask for a percentage, and codes
        // are trimmed and deduplicated first.
        var codigos = lineas
            .Where(l => l.Impint > 0m && !string.IsNullOrWhiteSpace(l.Codart))
            .Select(l => l.Codart.Trim())
            .ToHashSet();

        var diccionario = new Dictionary<string, decimal>();
        if (codigos.Count == 0)
            return diccionario;

        foreach (var fila in await ArticuloService.ObtenerPorcentajesImpuestosInternosPorArticulosAsync(db, codigos.ToList()))
        {
            // If the lookup returns a code twice, the first percentage is kept.
            if (!diccionario.ContainsKey(fila.Codigo))
                diccionario[fila.Codigo] = fila.Pimpint;
        }
        return diccionario;
    }

    /// <summary>
    /// Returns the article's internal-tax percentage, not an amount. It is 0 when the line's Impint
    /// is 0 or the trimmed code is not in the dictionary, whose lookup is case-sensitive.
    /// </summary>
    private static decimal ImpIntRenglon(IReadOnlyDictionary<string, decimal> porcentajes, GrabarNoConLineaDTO linea)
    {
        return (linea.Impint == 0m) ? 0m : porcentajes.GetValueOrDefault(linea.Codart.Trim());
    }

    /// <summary>
    /// Rebuilds the unit internal-tax amount of each saved renglón, keyed by Numint, so that their
    /// quantity-weighted sum matches the header total. Child renglones and renglones with no Impint
    /// are left out. An empty result means there is nothing to distribute.
    /// </summary>
    private static Dictionary<int, decimal> MontosImpIntGrabados(MovnocontablesModel cab, IReadOnlyCollection<DetmovnoconartModel> renglones, bool esCompras)
    {
        decimal total = cab.Impint ?? 0m;
        var con = renglones.Where(d => (d.Impint ?? 0m) != 0m && !(d.Eshijo ?? false)).ToList();
        if (total == 0m || con.Count == 0)
            return new Dictionary<int, decimal>();

        // The first reading treats Impint as a percentage of the price (Preuni for purchases,
        // Cosrep otherwise). The second treats it as a unit amount, and the percentage reading is
        // tried first. For example, a purchase with Preuni 100, Impint 10, Cantid 3 and header
        // total 30 gives a unit 10 whose sum is exactly 30.
        var candidatos = new Func<DetmovnoconartModel, decimal>[]
        {
            d => Math.Round((esCompras ? d.Preuni ?? 0m : d.Cosrep ?? 0m) / 100m * (d.Impint ?? 0m), 4),
            d => d.Impint ?? 0m
        };

        foreach (var unitario in candidatos)
        {
            // A reading is accepted when it lands within 0.05 of the header total, which absorbs
            // the 4-decimal rounding.
            if (Math.Abs(con.Sum(d => (d.Cantid ?? 0m) * unitario(d)) - total) <= 0.05m)
                return con.ToDictionary(d => d.Numint, unitario);
        }

        // With neither reading fitting, the total is split in proportion to Cantid × Impint. For
        // example, total 30 with (Cantid 2, Impint 5) and (Cantid 1, Impint 10) gives weight 20
        // and units 7.5 and 15, since 2×7.5 + 15 = 30.
        decimal peso = con.Sum(d => (d.Cantid ?? 0m) * (d.Impint ?? 0m));
        // A zero weight, such as all quantities being 0, would divide by zero, so the result is
        // empty instead.
        if (peso == 0m)
            return new Dictionary<int, decimal>();
        return con.ToDictionary(d => d.Numint, d => Math.Round(total * (d.Impint ?? 0m) / peso, 4));
    }

    private static string MensajeSaldoOrigen(string? codart, decimal saldo, decimal aplicado)
    {
        // A negative balance is shown as 0. The format prints up to four decimals and drops
        // trailing zeros.
        decimal saldoMostrado = ((saldo >= 0m) ? saldo : 0m);
        return $"Del artículo {codart!.Trim()} quedan {saldoMostrado:0.####} pendientes en el comprobante de origen y se quieren aplicar {aplicado:0.####}. Otro usuario pudo haberlo aplicado mientras cargabas: volvé a traer las reglas para ver el saldo actual.";
    }

    /// <summary>
    /// Uses the trimmed Codigo of the accounts-type Tablas row whose Numero is the account. Without
    /// a type code, row or code, or on any exception (logged as a warning), the typed value is
    /// returned unchanged.
    /// </summary>
    private static async Task<string> ResolverTitulaNoConAsync(SabioDbContext.SabioDbContext db, int cuenta, string titulaIngresado)
    {
        try
        {
            string tipotablas = await db.ObtenerCodigoTipoTablaCuentasAsync();
            if (!string.IsNullOrWhiteSpace(tipotablas))
            {
                var fila = await db.Tablas
                    .AsNoTracking()
                    .Where(t => t.Tipotablas == tipotablas && t.Numero == cuenta)
                    .FirstOrDefaultAsync();
                if (fila != null && !string.IsNullOrWhiteSpace(fila.Codigo))
                    return fila.Codigo.Trim();
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "ResolverTitulaNoConAsync");
        }
        return titulaIngresado;
    }

    private static async Task<decimal> FactorDeListaAsync(SabioDbContext.SabioDbContext db, ComprobanteNoContableConfigDTO config, short lispre)
    {
        // Unless the voucher shows price lists or the project defines the list, the factor is 0
        // and the database is not queried.
        if (!((ComprobanteConfigDTO)config).MuestraListas && !((ComprobanteConfigDTO)config).ObraDefineLista)
            return 0m;
        var factor = await db.Listaprecios
            .AsNoTracking()
            .Where(l => l.Numero == lispre)
            .Select(l => (decimal?)l.Factor)
            .FirstOrDefaultAsync();
        // An unknown list number also yields 0, because the nullable projection turns a missing
        // row into null.
        return factor.GetValueOrDefault();
    }

    /// <summary>
    /// Returns enabled cost centres, where a null Deshab counts as enabled, for the voucher's
    /// combo, ordered by name. Any failure, missing alias or unknown voucher code yields an empty
    /// list.
    /// </summary>
    public async Task<List<NoConComboItemDTO>> ObtenerCentrosCostoNoConAsync(string codigoComprobante, int cuentaId)
    {
        try
        {
            var alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();

            if (string.IsNullOrEmpty(alias))
            {
                return new List<NoConComboItemDTO>();
            }

            ComprobanteNoContableConfigDTO config;
            try
            {
                config = await _sistemaConfigService.GetConfigComprobanteNoContableAsync(alias, codigoComprobante);
            }
            catch (InvalidOperationException)
            {
                return new List<NoConComboItemDTO>();
            }

            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            var query = db.Centros_Costo
                .AsNoTracking()
                .Where(c => c.Deshab != true);

            // With cuentaId 0 or negative, the account filter is skipped even when the
            // configuration asks for it.
            if (((ComprobanteConfigDTO)config).FiltraCentrosPorCuenta && cuentaId > 0)
            {
                query = query.Where(c => c.Cuenta == cuentaId);
            }

            if (((ComprobanteConfigDTO)config).FiltraCentrosPorTipo)
            {
                bool esVenta = ((ComprobanteConfigDTO)config).Tipo == 1;
                // Voucher type 1 selects sales centres. A null Esventa counts as not-sales, so
                // such centres appear only for other types.
                query = query.Where(c => (c.Esventa ?? false) == esVenta);
            }

            return await query
                .OrderBy(c => c.Nombre)
                .Select(c => new NoConComboItemDTO
                {
                    Value = c.Numero,
                    Text = c.Nombre ?? c.Numero.ToString()
                })
                .ToListAsync();
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en ObtenerCentrosCostoNoConAsync");
            return new List<NoConComboItemDTO>();
        }
    }
}
#nullable disable
