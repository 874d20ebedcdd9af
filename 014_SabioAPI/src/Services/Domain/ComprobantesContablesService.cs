using BE_Comprobantes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.Services.Domain;

public partial class ComprobantesContablesService : IComprobantesContablesService
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly IPercepcionesService _percepciones;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IEntornoManager _entornoManager;

    public ComprobantesContablesService(ISabioDbContextFactory dbFactory, ISistemaConfigService sistemaConfig,
        IPercepcionesService percepciones, IHttpContextAccessor httpContextAccessor, IEntornoManager entornoManager)
    {
        _dbFactory = dbFactory;
        _sistemaConfig = sistemaConfig;
        _percepciones = percepciones;
        _httpContextAccessor = httpContextAccessor;
        _entornoManager = entornoManager;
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
    /// <summary>
    /// Las líneas que salen de un renglón no contable (<c>NumintOrigen</c>) no pueden llevar más que lo que a ese
    /// renglón le queda pendiente (el mismo corte que hace el motor al grabar, ObtenerSaldoLineaNoc). No toca el
    /// stock; null si todo está bien.
    /// </summary>
    public async Task<string> ValidarLineasPantallaVenComAsync(GrabarVenComRequest request)
    {
        var alias = Alias;
        var porOrigen = request.Lineas.Where(l => l.NumintOrigen > 0).GroupBy(l => l.NumintOrigen)
            .ToDictionary(g => g.Key, g => (Cantidad: g.Sum(l => l.Cantid), Codart: (g.First().Codart ?? string.Empty).Trim()));
        if (porOrigen.Count == 0 || string.IsNullOrEmpty(alias)) return null;

        await using var db = _dbFactory.CreateDbContext(alias);
        var saldos = await Comprobantes.SaldoOrigenReglaHelper.SaldosNoContablesAsync(db, porOrigen.Keys, request.CodigoComprobante);
        foreach (var (numint, linea) in porOrigen)
        {
            decimal pendiente = saldos.GetValueOrDefault(numint);
            if (pendiente - linea.Cantidad < 0m)
                return $"La cantidad {linea.Cantidad:0.####} de {linea.Codart} supera lo pendiente ({pendiente:0.####}) del renglón de origen {numint}.";
        }
        return null;
    }

    /// <summary>Graba la venta con el motor de comprobantes (BEComproCon) sobre el entorno de la sesión.</summary>
    public Task<GrabarVenComResponse> GrabarComprobanteVentaAsync(GrabarVenComRequest request) => GrabarVentaAsync(request, null);

    /// <summary>
    /// El motor graba con su propia conexión y su propia transacción, no con la de <paramref name="db"/>:
    /// <paramref name="antesDelCae"/> recibe el asiento una vez grabado.
    /// </summary>
    public Task<GrabarVenComResponse> GrabarComprobanteVentaEnTransaccionAsync(GrabarVenComRequest request, SabioDbContext.SabioDbContext db, Func<int, Task>? antesDelCae = null)
        => GrabarVentaAsync(request, antesDelCae);

    private async Task<GrabarVenComResponse> GrabarVentaAsync(GrabarVenComRequest request, Func<int, Task>? antesDelCae)
    {
        var http = _httpContextAccessor.HttpContext;
        var entorno = http == null ? null : await _entornoManager.ObtenerEntornoAsync(http);
        if (entorno == null)
            return new GrabarVenComResponse { Success = false, Error = new ErrorModelDTO { Detail = "Inicie sesión.", StatusCode = 401 } };
        // Las transferencias van en filas del motor cuyas columnas no tienen nombre a la vista: no se pasan a medias.
        if (request.Transferencias?.Count > 0)
        {
            var r = new GrabarVenComResponse { Success = false, Error = new ErrorModelDTO { Detail = "El motor no recibe transferencias desde la API.", StatusCode = 400 } };
            r.ErroresCampos.Add(new() { Campo = "transferencias", Mensaje = r.Error.Detail, Tab = "pago" });
            return r;
        }

        var cab = request.Cabecera ?? new GrabarVenComCabeceraDTO();
        var co = new BEComproCon(entorno) { Codigo = (request.CodigoComprobante ?? string.Empty).Trim() };
        if (co.Codigo == "")
            return new GrabarVenComResponse { Success = false, Error = new ErrorModelDTO { Detail = $"El comprobante '{request.CodigoComprobante}' no existe.", StatusCode = 404 } };
        co.NroCtaCte = cab.Cuenta > 0 ? cab.Cuenta : request.Cuenta;
        if (cab.Talonario > 0) co.SetTalonario(cab.TalonarioLetra, 0, cab.Talonario);
        co.Cab.FECHA_ = cab.Fecha == default ? DateTime.Today : cab.Fecha.Date;
        co.Cab.FECVEN_ = cab.Fecven == default ? co.Cab.FECHA_ : cab.Fecven.Date;
        co.Cab.MONEDA_ = cab.Moneda > 0 ? (short)cab.Moneda : co.MonedaXDefecto;
        co.Cab.TASA_ = cab.Tasa > 0 ? cab.Tasa : 1m;
        co.Cab.FORPAG_ = (short)cab.Forpag;
        co.Cab.LISPRE_ = cab.Lispre;
        co.Cab.OBSERV_ = cab.Obsolmedorn ?? string.Empty;
        co.MV.VENDED_ = cab.Vendedor;
        if (cab.Deposito > 0) co.Asi.DEPOSI_ = cab.Deposito;
        co.TurnoCaja = cab.TurnoCaja;
        foreach (var l in request.Lineas)
        {
            // El precio va como lo muestra el comprobante: sin IVA si lo discrimina, con IVA si no.
            decimal preuni = l.DiscriminaIva == co.DiscrIVA() || l.Iva <= 0 ? l.Preuni
                : co.DiscrIVA() ? l.Preuni / (1m + l.Iva / 100m) : l.Preuni * (1m + l.Iva / 100m);
            co.AddArt((l.Codart ?? string.Empty).Trim(), l.Cantid, preuni, l.Iva, l.Descue, l.Descri ?? string.Empty, l.Impint,
                APresen: l.Presen, nLisPre: l.Lispre > 0 ? l.Lispre : cab.Lispre, ACenCos: l.Cencos > 0 ? l.Cencos : (short)Math.Max(1, cab.Cencos));
        }
        foreach (var c in request.CuponesTarjeta ?? new())
            co.AddCup(c.Tarjeta, c.Monto, c.NumeroCupon ?? string.Empty, "", c.TipoPago, c.Titular ?? string.Empty);
        co.CalcTot();

        string error = string.Empty;
        if (request.SoloControlar)
        {
            bool valido = co.ValidarGrabacion(ref error);
            return new GrabarVenComResponse { Success = valido, Total = co.Cab.TOTAL_, ErroresValidacion = valido ? new() : new() { error } };
        }
        int asiento = co.Grabar(ref error);
        if (asiento <= 0)
            return new GrabarVenComResponse { Success = false, Error = new ErrorModelDTO { Detail = error, StatusCode = 400 }, ErroresValidacion = new() { error } };
        if (antesDelCae != null) await antesDelCae(asiento);
        string cae = (co.Cab.NROCAE_ ?? string.Empty).Trim();
        return new GrabarVenComResponse
        {
            Success = true, NumeroAsiento = asiento, Nrocom = (co.Cab.NROCOM_ ?? string.Empty).Trim(), Total = co.Cab.TOTAL_,
            Cae = cae, CaeVencimiento = cae.Length > 0 ? co.Cab.FECCAE_ : null,
        };
    }

    /// <summary>
    /// Graba el cobro o pago con el motor de comprobantes (BEComproCon): efectivo, cupones y las aplicaciones a
    /// los comprobantes de la cuenta. Los cheques, transferencias, cuentas contables y descuentos por línea van en
    /// filas del motor cuyas columnas no tienen nombre a la vista, y el comprobante no se graba a medias.
    /// </summary>
    public async Task<GrabarComprobanteContableResponseDTO> GrabarComprobanteContableAsync(ComprobanteContableRequestDTO dto)
    {
        var http = _httpContextAccessor.HttpContext;
        var entorno = http == null ? null : await _entornoManager.ObtenerEntornoAsync(http);
        if (entorno == null)
            return new GrabarComprobanteContableResponseDTO { Success = false, Error = new ErrorModelDTO { Detail = "Inicie sesión.", StatusCode = 401 } };
        if (dto.ChequesPropios.Count + dto.ChequesTerceros.Count + dto.Transferencias.Count + dto.CuentasContables.Count + dto.Descuentos.Count > 0)
            return new GrabarComprobanteContableResponseDTO { Success = false, Error = new ErrorModelDTO { Detail = "El motor no recibe cheques, transferencias, cuentas contables ni descuentos por línea desde la API.", StatusCode = 400 } };

        var co = new BEComproCon(entorno) { Codigo = (dto.CodigoComprobante ?? string.Empty).Trim() };
        if (co.Codigo == "")
            return new GrabarComprobanteContableResponseDTO { Success = false, Error = new ErrorModelDTO { Detail = $"El comprobante '{dto.CodigoComprobante}' no existe.", StatusCode = 404 } };
        co.NroCtaCte = dto.Cuenta;
        co.Cab.FECHA_ = dto.Fecha == default ? DateTime.Today : dto.Fecha.Date;
        co.Cab.FECVEN_ = co.Cab.FECHA_;
        co.Cab.MONEDA_ = dto.Moneda > 0 ? (short)dto.Moneda : co.MonedaXDefecto;
        co.Cab.TASA_ = dto.Tasa > 0 ? dto.Tasa : 1m;
        co.Cab.OBSERV_ = dto.Obsolmedorn ?? string.Empty;
        co.MV.VENDED_ = dto.Vendedor;
        co.TurnoCaja = dto.TurnoCaja;
        co.Descuento = dto.Descuento;
        co.Recargo = dto.Recargo;
        foreach (var e in dto.Efectivo)
            co.AddEfe(e.CuentaCaja, e.Monto, (short)(e.Moneda > 0 ? e.Moneda : 1), e.Tasa > 0 ? e.Tasa : 1m, 0, dto.TurnoCaja);
        foreach (var c in dto.CuponesTarjeta)
            co.AddCup(c.Tarjeta, c.Monto, c.NumeroCupon ?? string.Empty, "", c.TipoPago, c.Titular ?? string.Empty);
        // GrabarAplicaciones toma las filas con DESTIN_ > 0 y MONTO_ > 0 y graba APL_DESTININT / APL_MONTO.
        var aplicaciones = co.DtApli();
        foreach (var a in dto.Aplicaciones.Where(a => a.Asient > 0 && a.Aplica > 0))
        {
            var fila = aplicaciones.NewRow();
            fila["DESTIN_"] = fila["APL_DESTININT"] = a.Asient;
            fila["MONTO_"] = fila["APL_MONTO"] = a.Aplica;
            aplicaciones.Rows.Add(fila);
        }
        co.CalcTot();

        string error = string.Empty;
        int asiento = co.Grabar(ref error);
        if (asiento <= 0)
            return new GrabarComprobanteContableResponseDTO { Success = false, Error = new ErrorModelDTO { Detail = error, StatusCode = 400 } };
        return new GrabarComprobanteContableResponseDTO { Success = true, NumeroAsiento = asiento, NroComprobante = (co.Cab.NROCOM_ ?? string.Empty).Trim() };
    }
}
