using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.Services.Domain;

public partial class ComprobantesContablesService
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly IPercepcionesService _percepciones;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public ComprobantesContablesService(ISabioDbContextFactory dbFactory, ISistemaConfigService sistemaConfig,
        IPercepcionesService percepciones, IHttpContextAccessor httpContextAccessor)
    {
        _dbFactory = dbFactory;
        _sistemaConfig = sistemaConfig;
        _percepciones = percepciones;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>La empresa de la sesión, en minúsculas; vacía sin sesión.</summary>
    private string Alias => _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// La cabecera del cobro o pago grabado en el asiento (MOVCONTABLES): comprobante, cuenta, fecha, moneda, tasa,
    /// descuento y total. Si el asiento no es de ese comprobante vuelve la falla 404, que el controlador pasa tal cual.
    /// </summary>
    public async Task<CobPagGrabadoResponseDTO?> ObtenerComprobanteContableGrabadoAsync(string codigoComprobante, int asiento)
    {
        var alias = Alias;
        var codigo = (codigoComprobante ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(alias))
            return new CobPagGrabadoResponseDTO { Success = false, Error = new ErrorModelDTO { Detail = "Inicie sesión.", StatusCode = 401 } };

        await using var db = _dbFactory.CreateDbContext(alias);
        var cabecera = await db.Movcontables.AsNoTracking()
            .Where(m => m.Asient == asiento && m.Compro.Trim() == codigo)
            .Select(m => new { m.Ctacte, m.Fecha, m.Moneda, m.Tasa, m.Descue, m.Total })
            .FirstOrDefaultAsync();
        if (cabecera == null)
            return new CobPagGrabadoResponseDTO { Success = false, Error = new ErrorModelDTO { Detail = $"No existe el comprobante {codigo} del asiento {asiento}.", StatusCode = 404 } };

        return new CobPagGrabadoResponseDTO
        {
            Success = true,
            Datos = new ComprobanteContableRequestDTO
            {
                CodigoComprobante = codigo,
                Cuenta = cabecera.Ctacte,
                Fecha = cabecera.Fecha,
                Moneda = cabecera.Moneda,
                Tasa = (int)(cabecera.Tasa ?? 1m),
                Descuento = cabecera.Descue ?? 0m,
                MontoTotal = cabecera.Total,
            }
        };
    }

    /// <summary>
    /// El total de la venta (solo lectura), con sus percepciones; null sin empresa en la sesión o si no se puede
    /// calcular.
    /// </summary>
    public async Task<decimal?> CalcularTotalVentaAsync(GrabarVenComRequest request)
    {
        var alias = Alias;
        if (string.IsNullOrEmpty(alias) || string.IsNullOrWhiteSpace(request.CodigoComprobante)) return null;
        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            return (await CalcularResumenVentaAsync(request, db)).Total;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Warning(ex, "No se pudo calcular el total de la venta {Codigo}", request.CodigoComprobante);
            return null;
        }
    }

    /// <summary>
    /// El resumen de la venta (solo lectura): por línea, el precio sin IVA (si la línea no discrimina IVA se le
    /// saca la alícuota), el descuento de la línea en porcentaje y el IVA sobre lo que queda; después el
    /// descuento general de la cabecera y las percepciones sobre los netos unitarios.
    /// </summary>
    public async Task<ResumenVentaCalculado> CalcularResumenVentaAsync(GrabarVenComRequest request, SabioDbContext.SabioDbContext db)
    {
        var codigo = request.CodigoComprobante.Trim();
        var config = await _sistemaConfig.GetConfigComprobanteContableAsync(Alias, codigo);
        var cab = request.Cabecera ?? new GrabarVenComCabeceraDTO();
        decimal neto = 0m, descuento = 0m, iva = 0m;
        var lineas = new List<CalcularPercepcionesLineaDTO>();
        foreach (var l in request.Lineas)
        {
            // Los presupuestos no llevan IVA.
            var tasa = Math.Max(0m, config.EsPresupuesto ? 0m : l.Iva);
            var precio = l.DiscriminaIva || tasa == 0m ? l.Preuni : l.Preuni / (1m + tasa / 100m);
            var unitario = precio * (1m - l.Descue / 100m);
            var importe = Math.Round(unitario * l.Cantid, 4);
            neto += Math.Round(precio * l.Cantid, 4);
            descuento += Math.Round((precio - unitario) * l.Cantid, 4);
            iva += Math.Round(importe * tasa / 100m, 4);
            lineas.Add(new CalcularPercepcionesLineaDTO { CodArt = (l.Codart ?? string.Empty).Trim(), Cantidad = l.Cantid, Iva = l.Iva, MontoNeto = unitario });
        }

        // El descuento general se aplica sobre lo que quedó de las líneas, neto e IVA.
        var general = cab.Pordes / 100m;
        descuento += Math.Round((neto - descuento) * general, 4);
        iva = Math.Round(iva * (1m - general), 4);

        var codigos = lineas.Select(l => l.CodArt).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var articulos = await db.Articulos.AsNoTracking().Where(a => codigos.Contains(a.Codigo))
            .Select(a => new { a.Codigo, a.Tippro, a.Percep })
            .ToDictionaryAsync(a => a.Codigo, StringComparer.OrdinalIgnoreCase);
        foreach (var l in lineas.Where(l => articulos.ContainsKey(l.CodArt)))
        {
            l.Tippro = articulos[l.CodArt].Tippro;
            l.Percep = articulos[l.CodArt].Percep;
        }

        var percepciones = await _percepciones.CalcularAsync(db, new CalcularPercepcionesRequest
        {
            CodigoComprobante = codigo,
            Cuenta = request.Cuenta > 0 ? request.Cuenta : cab.Cuenta,
            Fecha = cab.Fecha,
            Tasa = cab.Tasa > 0 ? cab.Tasa : 1m,
            EsCompras = config.EsCompras,
            NoDiscriminaIva = request.Lineas.Count > 0 && !request.Lineas[0].DiscriminaIva,
            PordesGeneral = cab.Pordes,
            Descuento = descuento,
            Lineas = lineas
        }, config);

        return new ResumenVentaCalculado(neto, iva, descuento, percepciones,
            Math.Round(neto - descuento + iva + percepciones.TotalPercepciones, 2));
    }

    /// <summary>
    /// Con qué se puede cobrar de contado una venta de <paramref name="comprobante"/>: el motor asienta los cupones
    /// de tarjeta y las transferencias de una venta solo si el autoasiento del comprobante tiene la imputación de
    /// cada uno (<see cref="FuncionesComunes.EImputaciones.iTarjetas"/>, <see cref="FuncionesComunes.EImputaciones.TRANSFERENCIAS"/>),
    /// y solo si el comprobante admite contado (forma de pago Contado o Todas).
    /// </summary>
    public static async Task<VenComMediosContadoDTO> ObtenerMediosContadoVentaAsync(SabioDbContext.SabioDbContext db, string comprobante, ComprobanteConfigDTO config)
    {
        if (config.Forpag is not (1 or 3)) return new VenComMediosContadoDTO();
        string codigo = comprobante.Trim();
        List<short> imputaciones = await db.Autoasiento.AsNoTracking()
            .Where(a => a.Compro.Trim() == codigo)
            .Select(a => a.Codimp).Distinct().ToListAsync();
        return new VenComMediosContadoDTO
        {
            AdmiteTarjetas = imputaciones.Contains((short)FuncionesComunes.EImputaciones.iTarjetas),
            AdmiteTransferencias = imputaciones.Contains((short)FuncionesComunes.EImputaciones.TRANSFERENCIAS),
        };
    }
}
