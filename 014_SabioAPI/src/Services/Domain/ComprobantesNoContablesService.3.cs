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
    /// Collects readable error messages and the list of missing fields the client can highlight. A
    /// missing field adds to both lists; rule and balance errors add only a message. Cabecera must
    /// already be non-null here.
    /// </summary>
    private async Task<(List<string> Errores, List<GrabarNoConErrorCampoDTO> Campos)> ValidarGrabarNoConAsync(
        GrabarNoConRequest request,
        ComprobanteNoContableConfigDTO config,
        List<GrabarNoConLineaDTO> lineas,
        string alias)
    {
        var errores = new List<string>();
        var camposFaltantes = new List<GrabarNoConErrorCampoDTO>();

        var cab = request.Cabecera!;
        var codigo = request.CodigoComprobante?.Trim() ?? string.Empty;

        // Every required-field failure goes through here, so the message list and the field list
        // stay in step.
        void AddError(string campo, string nombreCampo, string tipoCampo = "text")
        {
            errores.Add($"El campo '{nombreCampo}' es obligatorio");
            camposFaltantes.Add(new GrabarNoConErrorCampoDTO
            {
                Campo = campo,
                Nombre = nombreCampo,
                Tipo = tipoCampo
            });
        }

        if (string.IsNullOrWhiteSpace(request.CodigoComprobante)) AddError("codigo", "Codigo");
        if (cab.Nrocom == 0) AddError("nrocom", "Nrocom");
        if (cab.Fecha == default) AddError("fecha", "Fecha");
        if (cab.Ctacte == 0) AddError("cuenta", "Cuenta");
        // Warehouse is only demanded when it is shown and the Paiol flow is off. With Paiol the
        // Obra/Punvta pair below is required instead.
        if ((cab.Deposi <= 0) && config.MuestraDepositos && !config.PidePaiol) AddError("deposito", "Deposito");
        if (cab.Cuit == 0) AddError("cuit", "Cuit");

        if (config.PidePaiol && RequierePaiol(config))
        {
            if ((cab.Obra ?? 0) <= 0) AddError("idObra", "Obra");
            if (string.IsNullOrWhiteSpace(cab.Punvta)) AddError("punvta", "Paiol");
        }

        // Listas de precios
        if (!config.MuestraListas && config.ObraDefineLista)
        {
            if (cab.Lispre <= 0) AddError("lispre", "Lista");
        }

        // Over
        var isOverComprobante = BuildMaskToClaseToggle.IsOverComprobanteCodigo(codigo);
        // An order number is needed when this is an Over-type code and the request flags Over. It
        // is also needed when the request does not flag Over but the header is marked Over 1.
        if (isOverComprobante && request.Over == true)
        {
            if (string.IsNullOrWhiteSpace(cab.Ordendig)) AddError("ordencompra", "Orden");
        }

        if (request.Over != true && cab.Over == 1)
        {
            if (string.IsNullOrWhiteSpace(cab.Ordendig)) AddError("ordencompra", "Orden");
        }

        if (((ComprobanteConfigDTO)config).ParametrosCapturados.ActivaImprSerieEnNota == "V" && (cab.Numsernc == null || cab.Numsernc == 0))
            AddError("numsernc", "Número de Serie");

        if (((ComprobanteConfigDTO)config).ParametrosCapturados.TopeCatidadesImprimeNC != false
            && (cab.Cantidad_bultos == null || cab.Cantidad_bultos == 0))
            AddError("cantidad_bultos", "Cantidad de bultos");

        if (lineas.Count == 0 && config.DetalleRequerido != "N")
        {
            errores.Add("Debe incluir al menos una línea de detalle");
        }

        // The check on cab.Fecha further down can never be true inside this block, because entry
        // already requires a date. So only the second message can appear.
        if (((ComprobanteConfigDTO)config).PedirComision != 'N' && cab.Fecha != default)
        {
            decimal? porcentaje = null;

            // A percentage is only looked up for sales-associated vouchers that are not
            // purchase-associated. Any other combination leaves it null, and the voucher is then
            // rejected while commission is required.
            if (cab.Asociadocompras != 1 && cab.Asociadoventas == 1)
            {
                var resultado = await ComisionesConsultaService.ObtenerPorcentajeComisionVentaAsync(
                    alias: alias,
                    fecha: cab.Fecha,
                    sucursalId: cab.Sucursal);

                porcentaje = resultado.Porcentaje;
            }

            if (cab.Fecha == default)
            {
                errores.Add("En un comprobante que percibe comisión, la fecha debe poder obtenerse para controlarla con la fecha de vigencia de comisiones.");
            }
            else if (porcentaje == null || porcentaje == 0)
            {
                errores.Add("No se pueden grabar comprobantes que perciben comisión sin obtener el porcentaje de comisión de vigencias.");
            }
        }

        // Validar reglas MVPER
        if (config.Reglas.Any())
        {
            var erroresMvper = ValidarReglasMvper(cab, config.Reglas);
            errores.AddRange(erroresMvper);
        }

        var hayLineaConOrigen = lineas.Any(l => l.OrigenAsient > 0 && l.OrigenReglon > 0);
        // Balances are also checked when there are no MVPER rules, as soon as any line carries an
        // origin. A separate context is opened just for this check and disposed when the block
        // ends.
        if (config.Reglas.Any() || hayLineaConOrigen)
        {
            await using var dbSaldos = _sabioDbContextFactory.CreateDbContext(alias);
            var erroresSaldo = await ValidarSaldoOrigenesReglaAsync(dbSaldos, codigo, lineas);
            if (!string.IsNullOrWhiteSpace(erroresSaldo))
                errores.Add(erroresSaldo);
        }

        return (errores, camposFaltantes);
    }

    /// <summary>
    /// Runs the SQL kept in Memo1 of the FILTROART parameter; the result must expose a "codigo"
    /// column. Codes are compared trimmed and case-insensitively, and blank or null codes are
    /// skipped. Only the first rejected article is reported. Any failure is logged and reported as
    /// a single validation error rather than thrown.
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

            // The connection is shared with the context, so it is only opened if it is not open
            // already, to avoid opening it twice.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = filtroArt.Memo1;

            await using var reader = await cmd.ExecuteReaderAsync();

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
                if (!codigosPermitidos.Contains(codart))
                {
                    // Texto2, when filled, replaces the default rejection message for every
                    // article.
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

    public async Task<NoConCuentaInfoDTO?> ObtenerCuentaInfoNoConAsync(int cuentaId)
    {
        try
        {
            var alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();

            if (string.IsNullOrEmpty(alias))
            {
                return null;
            }

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);

            var cuenta = await db.Cuentas
                .AsNoTracking()
                .Include(c => c.Categoriaiva)
                .Include(c => c.Planillasutilizadas)
                .Where(c => c.Numero == cuentaId)
                .Select(c => new NoConCuentaInfoDTO
                {
                    Cuit = c.Cuit ?? "",
                    Nombre = c.Reubicacion ?? "",
                    Punto = c.Punto,
                    EsIvaResponsableInscripto = c.Categoriaiva != null && c.Categoriaiva.IvaPago,
                    PlanillasIndex = c.Planillas,
                    TurnoIndex = c.Turno,
                    TraspasoZonaIndex = c.Zonatraspaso,
                    ListaIndex = c.Lispre,
                    Lispre = c.Lispre,
                    TotalDecimals = c.Planillasutilizadas != null ? c.Planillasutilizadas.Totdec : (byte)0,
                    Precio1Decimals = c.Planillasutilizadas != null ? c.Planillasutilizadas.Prec1dec : (byte)0,
                    ClaveDolar = c.Planillasutilizadas != null ? c.Planillasutilizadas.Clavedolar : null,
                    CategoriaIva = c.Categoriaiva != null ? c.Categoriaiva.Codigo : null,
                    CondicionCompra = c.Condicionescompra != null ? c.Condicionescompra.Codigo : null,
                    ListaCosto = c.Listacosto,
                    Retencion1 = c.Retenc1 ?? false,
                    Retencion2 = c.Retenc2 ?? false,
                    Retencion3 = c.Retenc3 ?? false,
                    Retencion4 = c.Retenc4 ?? false,
                    Retencion5 = c.Retenc5 ?? false
                })
                .FirstOrDefaultAsync();

            if (cuenta == null)
            {
                return null;
            }

            // The combo lists are loaded only after the account is found, so an unknown account
            // returns null without these extra queries.
            cuenta.ComboListas = await SharedComprobantesHelper.ObtenerComboListasAsync(alias);
            cuenta.ComboPlanillas = await SharedComprobantesHelper.ObtenerComboPlanillasAsync(alias);
            cuenta.ComboTraspasos = await SharedComprobantesHelper.ObtenerComboTraspasosAsync(alias);

            return cuenta;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en ObtenerCuentaInfoNoConAsync");
            return null;
        }
    }

    /// <summary>
    /// Maps each line that has an article code to its commission percentage. Codes are trimmed and
    /// deduplicated before the lookup, and lines without an article are left out of the map.
    /// </summary>
    private static async Task<Dictionary<GrabarNoConLineaDTO, decimal>> ComisionesDeLineasAsync(
        SabioDbContext.SabioDbContext db, IReadOnlyCollection<GrabarNoConLineaDTO> lineas)
    {
        var porArticulo = new Dictionary<GrabarNoConLineaDTO, decimal>();
        var articulos = lineas.Where(l => !string.IsNullOrWhiteSpace(l.Codart)).ToList();
        if (articulos.Count == 0) return porArticulo;

        var codigos = articulos.Select(l => l.Codart!.Trim()).Distinct().ToList();
        var porcentajesPorArticulo = await CalculoArticuloComisionHelper.ObtenerPorcentajesPorCodigoArticuloAsync(db, codigos, default, default);

        foreach (var linea in articulos)
        {
            porArticulo[linea] = CalculoArticuloComisionHelper.ObtenerPorcentajeParaArticulo(
                porcentajesPorArticulo, linea.Codart!.Trim());
        }
        return porArticulo;
    }

    /// <summary>
    /// Returns the first over-application message or null. Lines without Ctrcom that point to an
    /// origin entry and row are checked against accounting balances. Lines with Ctrcom are checked
    /// against non-accounting balances. The accounting group is checked first.
    /// </summary>
    private static async Task<string?> ValidarSaldoOrigenesReglaAsync(
        SabioDbContext.SabioDbContext db,
        string codigoComprobante,
        IReadOnlyCollection<GrabarNoConLineaDTO> lineas)
    {
        // Quantities for the same origin pair are summed, so several lines drawing on one source
        // row are limited together, not one by one.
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
                var aplicado = grupo.Sum(l => l.Cantid);
                // An origin missing from the balance lookup counts as balance zero, so any
                // positive quantity against it is rejected.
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

    /// <summary>
    /// Only lines with a positive Impint and an article are looked up. If several rows come back
    /// for one code, the first one wins.
    /// </summary>
    private static async Task<Dictionary<string, decimal>> PorcentajesImpIntAsync(
        SabioDbContext.SabioDbContext db, IEnumerable<GrabarNoConLineaDTO> lineas)
    {
        var codigos = lineas
            .Where(l => l.Impint > 0m && !string.IsNullOrWhiteSpace(l.Codart))
            .Select(l => l.Codart.Trim())
            .ToHashSet();

        var diccionario = new Dictionary<string, decimal>();
        if (codigos.Count == 0)
            return diccionario;

        foreach (var fila in await ArticuloService.ObtenerPorcentajesImpuestosInternosPorArticulosAsync(db, codigos.ToList()))
        {
            if (!diccionario.ContainsKey(fila.Codigo))
                diccionario[fila.Codigo] = fila.Pimpint;
        }
        return diccionario;
    }

    private static decimal ImpIntRenglon(IReadOnlyDictionary<string, decimal> porcentajes, GrabarNoConLineaDTO linea)
    {
        // A line with Impint zero always gets zero. An article missing from the map also gets
        // zero.
        return (linea.Impint == 0m) ? 0m : porcentajes.GetValueOrDefault(linea.Codart.Trim());
    }

    /// <summary>
    /// Rebuilds each saved detail line's internal-tax amount (by Numint) from the header total.
    /// Child lines (Eshijo) and lines with zero Impint are ignored. If the header total is zero or
    /// no line qualifies, the result is empty.
    /// </summary>
    private static Dictionary<int, decimal> MontosImpIntGrabados(MovnocontablesModel cab, IReadOnlyCollection<DetmovnoconartModel> renglones, bool esCompras)
    {
        decimal total = cab.Impint ?? 0m;
        var con = renglones.Where(d => (d.Impint ?? 0m) != 0m && !(d.Eshijo ?? false)).ToList();
        if (total == 0m || con.Count == 0)
            return new Dictionary<int, decimal>();

        // Two readings of the stored Impint are tried in order. The first treats it as a
        // percentage of Preuni (purchases) or Cosrep (otherwise), rounded to 4 places. The second
        // treats it as the unit amount itself.
        var candidatos = new Func<DetmovnoconartModel, decimal>[]
        {
            d => Math.Round((esCompras ? d.Preuni ?? 0m : d.Cosrep ?? 0m) / 100m * (d.Impint ?? 0m), 4),
            d => d.Impint ?? 0m
        };

        foreach (var unitario in candidatos)
        {
            // A reading is accepted when quantity times unit sums to the header total within 0.05.
            // Example: 2 units at 100 with Impint 10 give 20 under the first reading, so a header
            // total of 20.03 matches it.
            if (Math.Abs(con.Sum(d => (d.Cantid ?? 0m) * unitario(d)) - total) <= 0.05m)
                return con.ToDictionary(d => d.Numint, unitario);
        }

        // When neither reading matches, the header total is split in proportion to Cantid*Impint.
        // A zero weight returns empty, which keeps the division below from hitting zero.
        decimal peso = con.Sum(d => (d.Cantid ?? 0m) * (d.Impint ?? 0m));
        if (peso == 0m)
            return new Dictionary<int, decimal>();
        // Example: total 30, lines with Impint 10 and 20 at quantity 1 give weight 30, so the
        // lines get 10 and 20.
        return con.ToDictionary(d => d.Numint, d => Math.Round(total * (d.Impint ?? 0m) / peso, 4));
    }

    private static string MensajeSaldoOrigen(string? codart, decimal saldo, decimal aplicado)
    {
        // A negative balance is shown as zero pending, while the comparison still used the real
        // value.
        decimal saldoMostrado = ((saldo >= 0m) ? saldo : 0m);
        return $"Del artículo {codart!.Trim()} quedan {saldoMostrado:0.####} pendientes en el comprobante de origen y se quieren aplicar {aplicado:0.####}. Otro usuario pudo haberlo aplicado mientras cargabas: volvé a traer las reglas para ver el saldo actual.";
    }

    /// <summary>
    /// Prefers the code stored in the accounts type table for this account. If that lookup gives
    /// nothing or fails, the method returns the value typed in, logging a warning only on failure.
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
        // Without list display or a list defined by the work, the factor is 0. A list number that
        // does not exist also gives 0.
        if (!((ComprobanteConfigDTO)config).MuestraListas && !((ComprobanteConfigDTO)config).ObraDefineLista)
            return 0m;
        var factor = await db.Listaprecios
            .AsNoTracking()
            .Where(l => l.Numero == lispre)
            .Select(l => (decimal?)l.Factor)
            .FirstOrDefaultAsync();
        return factor.GetValueOrDefault();
    }

    /// <summary>
    /// Days elapsed for the oldest overdue positive balance on the account, not counting Forpag 1.
    /// Days are counted from the issue date when porEmision is set, and otherwise from the due
    /// date, or the issue date when there is none. The result is 0 when nothing is overdue.
    /// </summary>
    internal static async Task<int> ObtenerMaxDiasVencidosAsync(SabioDbContext.SabioDbContext db, int cuenta, bool porEmision)
    {
        DateTime hoy = DateTime.Today;
        var saldos = await SaldosCtaCte.DeCuentaAsync(db, cuenta);
        var vencidos = saldos
            .Where(c => c.Forpag != 1 && c.Signo == "+" && c.Fecven < hoy && c.Saldo > 0m)
            .Select(c => (Fecha: c.Fecha, Fecven: c.Fecven))
            .ToList();
        if (vencidos.Count == 0)
            return 0;
        return vencidos.Max(f => (hoy - (porEmision ? f.Fecha : (f.Fecven ?? f.Fecha)).Date).Days);
    }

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
                // An unknown voucher configuration gives an empty list instead of an error.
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

            // The account filter applies only when the account is positive, so 0 lists centres for
            // all accounts.
            if (((ComprobanteConfigDTO)config).FiltraCentrosPorCuenta && cuentaId > 0)
            {
                query = query.Where(c => c.Cuenta == cuentaId);
            }

            if (((ComprobanteConfigDTO)config).FiltraCentrosPorTipo)
            {
                bool esVenta = ((ComprobanteConfigDTO)config).Tipo == 1;
                // Centres with Esventa null count as non-sales, so with type filtering they only
                // appear for vouchers whose Tipo is not 1.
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
