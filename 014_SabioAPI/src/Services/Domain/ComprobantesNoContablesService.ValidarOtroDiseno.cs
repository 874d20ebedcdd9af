// Another design of ComprobantesNoContablesService's pre-save validation and account lookup, moved here from ComprobantesNoContablesService.Validaciones.cs so the class builds (see its Compile Remove line).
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
    /// Gathers every validation failure rather than stopping at the first one. It returns general
    /// messages plus, for each missing required field, an entry with the field key, the display
    /// name and the input type so the caller can mark those fields. The header is read with the
    /// null-forgiving operator, so request.Cabecera must be non-null before this is called.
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
        // This trimmed code, empty when absent, is used by the Over check and the balance check
        // below; the required-code check tests the raw value instead.
        var codigo = request.CodigoComprobante?.Trim() ?? string.Empty;

        // Every missing required field goes through this helper, which adds one message and one
        // field entry per call so the two lists stay in step; tipoCampo defaults to "text".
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
        // The deposit is required only when deposits are shown and no paiol is asked for; when a
        // paiol is asked for, obra and punto de venta are checked below instead. For example,
        // Deposi 0 with MuestraDepositos true and PidePaiol false adds the error.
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
        // The two order checks cannot both fire, because one needs request.Over true and the other
        // needs it not true. So at most one "Orden" error is added: either for an Over-type code,
        // or for a header whose Over is 1.
        if (isOverComprobante && request.Over == true)
        {
            if (string.IsNullOrWhiteSpace(cab.Ordendig)) AddError("ordencompra", "Orden");
        }

        if (request.Over != true && cab.Over == 1)
        {
            if (string.IsNullOrWhiteSpace(cab.Ordendig)) AddError("ordencompra", "Orden");
        }

        // The cast reaches ParametrosCapturados on the base configuration type. When
        // ActivaImprSerieEnNota is "V", a series number of null or 0 counts as missing.
        if (((ComprobanteConfigDTO)config).ParametrosCapturados.ActivaImprSerieEnNota == "V" && (cab.Numsernc == null || cab.Numsernc == 0))
            AddError("numsernc", "Número de Serie");

        // Unless TopeCatidadesImprimeNC is false, a bundle count of null or 0 is reported as a
        // missing field.
        if (((ComprobanteConfigDTO)config).ParametrosCapturados.TopeCatidadesImprimeNC != false
            && (cab.Cantidad_bultos == null || cab.Cantidad_bultos == 0))
            AddError("cantidad_bultos", "Cantidad de bultos");

        // An empty detail is rejected unless DetalleRequerido is "N"; this message has no field
        // entry, so no field gets marked.
        if (lineas.Count == 0 && config.DetalleRequerido != "N")
        {
            errores.Add("Debe incluir al menos una línea de detalle");
        }

        // The percentage is looked up only for a header associated with sales and not with
        // purchases. In every other case it stays null, and the "no percentage" message is added.
        // For example, Asociadocompras 1 gives a null percentage and therefore the error.
        if (((ComprobanteConfigDTO)config).PedirComision != 'N' && cab.Fecha != default)
        {
            decimal? porcentaje = null;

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
            // Messages from the MVPER rule check are appended exactly as returned.
            var erroresMvper = ValidarReglasMvper(cab, config.Reglas);
            errores.AddRange(erroresMvper);
        }

        // A tenant context is opened only when there are rules or some line has both OrigenAsient
        // and OrigenReglon above zero; it is disposed when the block ends. A non-blank result is
        // added as a single message.
        var hayLineaConOrigen = lineas.Any(l => l.OrigenAsient > 0 && l.OrigenReglon > 0);
        if (config.Reglas.Any() || hayLineaConOrigen)
        {
            await using var dbSaldos = _sabioDbContextFactory.CreateDbContext(alias);
            var erroresSaldo = await ValidarSaldoOrigenesReglaAsync(dbSaldos, codigo, lineas);
            if (!string.IsNullOrWhiteSpace(erroresSaldo))
                errores.Add(erroresSaldo);
        }

        // Two empty lists mean the request passed every check.
        return (errores, camposFaltantes);
    }

    /// <summary>
    /// The tenant comes from the "Alias" claim, lowercased. A missing alias, an unknown account and
    /// any exception all return null, so callers cannot tell these cases apart; only exceptions are
    /// logged.
    /// </summary>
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

            // The first account whose Numero matches is projected directly. Navigation values are
            // null-checked, so an account without a VAT category or planilla gets 0 decimals and
            // null codes.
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

            // The combo lists are loaded per alias only after the account is found.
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
    /// Maps each line that has a non-blank Codart to its commission percentage; lines without a
    /// code are left out of the dictionary. Codes are trimmed and de-duplicated, so repeated
    /// articles need one lookup.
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
    /// Returns the age in days of the oldest overdue debit ("+") with a positive balance, skipping
    /// Forpag 1. The age is measured from the emission date when porEmision is true, otherwise from
    /// the due date. For example, a debit that fell due nine days ago returns 9. The result is 0
    /// when nothing is overdue.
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
        // Dates are truncated to the day before subtracting, so the time of day never adds a
        // partial day.
        return vencidos.Max(f => (hoy - (porEmision ? f.Fecha : (f.Fecven ?? f.Fecha)).Date).Days);
    }

}
#nullable disable
