/*
 * Zeroes out an electronic producer settlement that already has a CAE, through two public entry
 * points that share one pipeline. ValidarAsync and AjustarAsync both call PrepararAsync, which
 * reads the accounting entry and resolves the AFIP voucher type, connection config, CUIT and token
 * into a CtxWslsp. They then call ConsultarAsync, which queries WSLSP by point of sale and number
 * and compares the returned CAE with the stored one. Validation stops there, while adjusting asks
 * for the next number, issues a financial adjustment and writes the new CAE back to the entry.
 * Expected failures come back as messages in the response DTO, and unexpected exceptions are
 * logged and replaced by a generic message.
 */
using System.Globalization;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;

namespace SabioAPI.Services.Afip;

/// <summary>
/// Ajuste a cero de liquidaciones de productor electrónicas (WSLSP) con CAE.
/// Paso 1: Validar — consulta AFIP y muestra comprobante.
/// Paso 2: Ajustar — genera ajuste FINANCIERO por el mismo importe y persiste.
/// </summary>
public class CaeWslspAjusteService: ICaeWslspAjusteService
{
  /// <summary>
  /// Builds a fresh context per tenant alias; each method opens and disposes its own, so the read
  /// in PrepararAsync and the write in AjustarAsync use separate contexts.
  /// </summary>
  private ISabioDbContextFactory dbFactory;
  private ISistemaConfigService sistemaConfigService;
  /// <summary>
  /// Supplies token and sign for the WSLSP Auth header, given alias, CUIT, service name and a
  /// delegate that requests a new ticket.
  /// </summary>
  private readonly IAfipTokenCache tokenCache;

  /// <summary>
  /// Result of PrepararAsync: either Error is set and the rest keeps defaults, or Error is null and
  /// the connection fields are filled, so callers must check Error first.
  /// </summary>
  private sealed class CtxWslsp
  {
    public string Error { get; init; }
    public int Asient { get; init; }
    public int PtoVta { get; init; }
    public int Numero { get; init; }
    public short CodCom { get; init; }
    public long Cuit { get; init; }
    public bool EsAvicola { get; init; }
    public string Alias { get; init; } = string.Empty;
    public string Nrocae { get; init; } = string.Empty;
    public string Token { get; init; } = string.Empty;
    public string Sign { get; init; } = string.Empty;
    public string UrlService { get; init; } = string.Empty;
  }

  /// <summary>
  /// Holds the response of whichever query ran; only the property matching EsAvicola is set.
  /// </summary>
  private sealed class ConsultaWslsp
  {
    public WSLSP.LiquidacionDetalleRespuesta Ganadera { get; set; }
    public WSLSP.LiquidacionAvicolaDetalleRespuesta Avicola { get; set; }
  }

  public CaeWslspAjusteService(ISabioDbContextFactory dbFactory, ISistemaConfigService sistemaConfigService, IAfipTokenCache tokenCache)
  {
    this.dbFactory            = dbFactory;
    this.sistemaConfigService = sistemaConfigService;
    this.tokenCache           = tokenCache;
  }

  public async Task<ConsultaComprobanteAjustarLiqResponseDTO> ValidarAsync(
    string alias, int asient, bool testing, CancellationToken ct = default)
  {
    ConsultaComprobanteAjustarLiqResponseDTO resp = new ConsultaComprobanteAjustarLiqResponseDTO();
    // Set before any check, so even failed validations ask for confirmation; AjustarAsync leaves
    // this at its default.
    resp.RequiereConfirmacion = true;
    try
    {
      CtxWslsp ctx = await PrepararAsync(alias, asient, testing, ct);
      if(ctx.Error != null)
      {
        resp.Success   = false;
        resp.Mensaje   = ctx.Error;
        return resp;
      }

      (bool ok, string detalle, ConsultaWslsp data) = await ConsultarAsync(ctx, ct);
      resp.Success         = ok;
      resp.Mensaje         = detalle;
      // On success both fields carry the multi-line summary built by the validator, and on failure
      // the error text.
      resp.DetalleValidacion = detalle;
      return resp;
    }
    catch(Exception ex)
    {
      MyLogger.logger.Error(ex, "CaeWslspAjusteService.ValidarAsync asiento {Asiento}", asient);
      resp.Success = false;
      resp.Mensaje = "No se pudo consultar la liquidación en AFIP. Intentá de nuevo.";
      return resp;
    }
  }

  public async Task<ConsultaComprobanteAjustarLiqResponseDTO> AjustarAsync(
    string alias, int asient, bool testing, CancellationToken ct = default)
  {
    ConsultaComprobanteAjustarLiqResponseDTO resp = new ConsultaComprobanteAjustarLiqResponseDTO();
    try
    {
      // Preparation and the AFIP query are repeated instead of relying on an earlier validation,
      // so the CAE and eligibility checks run again right before the adjustment is issued.
      CtxWslsp ctx = await PrepararAsync(alias, asient, testing, ct);
      if(ctx.Error != null)
      {
        resp.Success   = false;
        resp.Mensaje   = ctx.Error;
        return resp;
      }

      (bool ok, string detalle, ConsultaWslsp consulta) = await ConsultarAsync(ctx, ct);
      if(!ok)
      {
        resp.Success         = false;
        resp.Mensaje         = detalle;
        resp.DetalleValidacion = detalle;
        return resp;
      }

      // ConsultarAsync's client is local to it, so a new one is built with the same URL and
      // credentials from ctx.
      WSLSP.LspPortTypeClient ws = new WSLSP.LspPortTypeClient(
        WSLSP.LspPortTypeClient.EndpointConfiguration.LspPort, ctx.UrlService);
      WSLSP.Auth auth = new WSLSP.Auth { cuit = ctx.Cuit, token = ctx.Token, sign = ctx.Sign };

      // The adjustment is numbered as the last number AFIP reports for this point of sale and type
      // plus one, e.g. last 41 gives 42; with no response it is 0, giving 1.
      int ultimo = await ConsultarUltimoAsync(ws, auth, ctx.PtoVta, ctx.CodCom);

      string cae;
      DateTime? fecCae;
      decimal? barras;
      string nroAjuste;
      byte[] pdf;

      if(ctx.EsAvicola)
      {
        WSLSP.LiquidacionAvicolaDetalleRespuesta ori = consulta.Avicola;
        // Only the first expense feeds the financial adjustment, so a settlement without expenses
        // or without an item list is rejected here before any request is sent.
        if(ori.gasto == null || ori.gasto.Length == 0 || ori.itemDetalleLiquidacion == null)
        {
          resp.Success = false;
          resp.Mensaje = "La liquidación avícola no tiene gastos o ítems para ajustar.";
          return resp;
        }

        // Financial adjustment reusing the VAT rate and amount of the original's first expense
        // under fixed expense code 16, pointing at the original voucher, plus one physical
        // adjustment per original item carrying its quantity.
        WSLSP.GenerarAjusteAvicolaSolicitud solAv = new WSLSP.GenerarAjusteAvicolaSolicitud
        {
          tipoAjuste          = WSLSP.TipoAjuste.FINANCIERO,
          datosAdicionales    = "Liquidacion anulada.",
          ajusteFinanciero    = new WSLSP.AjusteFinancieroSolicitud
          {
            gasto = new WSLSP.GastoSolicitud[]
            {
              new WSLSP.GastoSolicitud
              {
                alicuotaIVA         = Convert.ToDecimal(ori.gasto[0].alicuotaIVA),
                alicuotaIVASpecified = true,
                codGasto            = 16,
                importe             = ori.gasto[0].importe,
                importeSpecified    = true
              }
            }
          },
          emisor              = new WSLSP.EmisorAjusteSolicitud
          {
            comprobanteAAjustar = new WSLSP.ComprobanteAAjustar
            {
              nroComprobante   = ctx.Numero,
              puntoVenta       = ctx.PtoVta,
              tipoComprobante  = ctx.CodCom
            },
            nroComprobante = ultimo + 1,
            puntoVenta     = ctx.PtoVta
          },
          fechaComprobante = DateTime.Now,
          itemDetalleAjusteLiquidacion = ori.itemDetalleLiquidacion
            .Select(item => new WSLSP.ItemDetalleAjusteAvicolaSolicitud
            {
              nroItemAjustar = Convert.ToInt16(item.nroItem),
              ajusteFisico   = new WSLSP.AjusteAvicolaFisicoSolicitud
              {
                cantidad = item.cantidad
              }
            }).ToArray()
        };

        WSLSP.generarAjusteAvicolaResponse resAv = await ws.generarAjusteAvicolaAsync(auth, solAv);
        WSLSP.LiquidacionAvicolaDetalleRespuesta r = resAv.respuesta;
        // Success is judged only by a header with caeSpecified; otherwise the service's error list
        // becomes the message and nothing is persisted.
        if(r.cabecera == null || !r.cabecera.caeSpecified)
        {
          resp.Success = false;
          resp.Mensaje = ArmarErrores(r.errores);
          return resp;
        }
        cae       = r.cabecera.cae.ToString(CultureInfo.InvariantCulture);
        fecCae    = r.cabecera.fechaVencimientoCae;
        barras    = ParseBarras(r.cabecera.nroCodigoBarras);
        // No padding is applied, so point of sale 3 and number 42 give "3-42".
        nroAjuste = r.emisor.puntoVenta + "-" + r.emisor.nroComprobante;
        pdf       = r.pdf;
      }
      else
      {
        // Mirrors the poultry branch with the livestock request types and the generarAjuste
        // operation.
        WSLSP.LiquidacionDetalleRespuesta ori = consulta.Ganadera;
        if(ori.gasto == null || ori.gasto.Length == 0 || ori.itemDetalleLiquidacion == null)
        {
          resp.Success = false;
          resp.Mensaje = "La liquidación pecuaria no tiene gastos o ítems para ajustar.";
          return resp;
        }

        WSLSP.GenerarAjusteSolicitud sol = new WSLSP.GenerarAjusteSolicitud
        {
          tipoAjuste = WSLSP.TipoAjuste.FINANCIERO,
          datosAdicionales = "Liquidacion anulada.",
          ajusteFinanciero = new WSLSP.AjusteFinancieroSolicitud
          {
            gasto = new WSLSP.GastoSolicitud[]
            {
              new WSLSP.GastoSolicitud
              {
                alicuotaIVA          = Convert.ToDecimal(ori.gasto[0].alicuotaIVA),
                alicuotaIVASpecified  = true,
                codGasto              = 16,
                importe               = ori.gasto[0].importe,
                importeSpecified      = true
              }
            }
          },
          emisor = new WSLSP.EmisorAjusteSolicitud
          {
            comprobanteAAjustar = new WSLSP.ComprobanteAAjustar
            {
              nroComprobante   = ctx.Numero,
              puntoVenta       = ctx.PtoVta,
              tipoComprobante  = ctx.CodCom
            },
            nroComprobante = ultimo + 1,
            puntoVenta     = ctx.PtoVta
          },
          fechaComprobante = DateTime.Now,
          itemDetalleAjusteLiquidacion = ori.itemDetalleLiquidacion
            .Select(item => new WSLSP.ItemDetalleAjusteSolicitud
            {
              nroItemAjustar = Convert.ToInt16(item.nroItem),
              ajusteFisico   = new WSLSP.AjusteFisicoSolicitud
              {
                cantidad = item.cantidad
              }
            }).ToArray()
        };

        WSLSP.generarAjusteResponse res = await ws.generarAjusteAsync(auth, sol);
        WSLSP.LiquidacionDetalleRespuesta r = res.respuesta;
        if(r.cabecera == null || !r.cabecera.caeSpecified)
        {
          resp.Success = false;
          resp.Mensaje = ArmarErrores(r.errores);
          return resp;
        }
        cae       = r.cabecera.cae.ToString(CultureInfo.InvariantCulture);
        fecCae    = r.cabecera.fechaVencimientoCae;
        barras    = ParseBarras(r.cabecera.nroCodigoBarras);
        nroAjuste = r.emisor.puntoVenta + "-" + r.emisor.nroComprobante;
        pdf       = r.pdf;
      }

      // By this point the adjustment already exists in AFIP; this context is tracked, unlike
      // PrepararAsync's, so the edits below are written by the single save.
      await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
      MovcontablesModel mov = await db.Movcontables.FirstOrDefaultAsync(m => m.Asient == asient, ct);
      if(mov == null)
      {
        resp.Success = false;
        resp.Mensaje = "Comprobante no encontrado al persistir el ajuste.";
        return resp;
      }

      // The adjustment's CAE and due date replace the stored ones; Canti1 changes only when the
      // barcode parsed to a number, otherwise it keeps its old value.
      mov.Nrocai  = cae;
      mov.Feccai  = fecCae;
      if(barras.HasValue)
      {
        mov.Canti1 = barras;
      }
      mov.Fecanu = DateTime.Now;
      // E.g. Observ " pago parcial " and nroAjuste "3-42" give "Ajustado a cero con 3-42 pago
      // parcial"; an empty Observ leaves "Ajustado a cero con 3-42" after the outer Trim.
      mov.Observ = ("Ajustado a cero con " + nroAjuste + " " + (mov.Observ ?? string.Empty).Trim()).Trim();

      // Amount detail rows linked to this settlement by Comliq are deleted, and payment lines
      // linked by Liqpro are unlinked by setting it to 0.
      List<Det_Liquidaciones_X_MontoModel> detMontos = await db.Det_Liquidaciones_X_Monto
        .Where(d => d.Comliq == asient)
        .ToListAsync(ct);
      db.Det_Liquidaciones_X_Monto.RemoveRange(detMontos);

      List<DetmovcontablesModel> pagos = await db.Detmovcontables
        .Where(d => d.Liqpro == asient)
        .ToListAsync(ct);
      foreach(DetmovcontablesModel p in pagos)
      {
        p.Liqpro = 0;
      }

      // One save commits the entry update, the deletions and the unlinking together.
      await db.SaveChangesAsync(ct);

      resp.Success = true;
      resp.Mensaje = "Liquidación ajustada a cero correctamente.";
      resp.DetalleValidacion = detalle;
      // The PDF is returned as base64 only when the service sent non-empty bytes.
      if(pdf != null && pdf.Length > 0)
      {
        resp.PdfBase64 = Convert.ToBase64String(pdf);
      }
      return resp;
    }
    catch(Exception ex)
    {
      MyLogger.logger.Error(ex, "CaeWslspAjusteService.AjustarAsync asiento {Asiento}", asient);
      resp.Success = false;
      resp.Mensaje = "No se pudo ajustar la liquidación a cero. Intentá de nuevo.";
      return resp;
    }
  }

  // =====================================================================
  //  Helpers internos
  // =====================================================================

  private async Task<CtxWslsp> PrepararAsync(string alias, int asient, bool testing, CancellationToken ct)
  {
    // Read-only context with AsNoTracking, since nothing is saved during preparation.
    await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
    MovcontablesModel mov = await db.Movcontables.AsNoTracking()
      .FirstOrDefaultAsync(m => m.Asient == asient, ct);
    if(mov == null)
    {
      return new CtxWslsp { Error = "Comprobante no encontrado." };
    }
    // A null or whitespace-only Nrocae counts as missing, so only entries with a stored CAE go on.
    if(string.IsNullOrWhiteSpace(mov.Nrocae))
    {
      return new CtxWslsp { Error = "Solo se ajustan a cero liquidaciones electrónicas con CAE" };
    }

    (int ptoVta, int numero, string letra) = ParseNrocom(mov.Nrocom);
    // The letter from Nrocom together with Compro selects the row whose Codigo is sent to AFIP as
    // the voucher type.
    Tbl_Compro_IvaModel tbl = await db.Tbl_Compro_Iva.AsNoTracking()
      .FirstOrDefaultAsync(t => t.Codcom == mov.Compro && t.Letra == letra, ct);
    if(tbl == null)
    {
      return new CtxWslsp { Error = "No se encontro un codigo de Afip valido para " + mov.Compro + " letra " + letra };
    }

    Dictionary<string, ParametrosModel> parametros = await sistemaConfigService.GetParametrosAsync(alias);
    // A null config means no certificate is configured for this point of sale, reported before any
    // token is requested.
    WslspConexion.Config config = WslspConexion.Resolver(parametros, ptoVta, testing, aceptaSinServicio: true);
    if(config == null)
    {
      return new CtxWslsp { Error = "No hay certificado CAECERT o GENCAE wslsp para el punto de venta." };
    }

    // In testing a fixed CUIT is used; otherwise it is read from the database and 0 is treated as
    // not found.
    long cuit = testing ? 20251416088L : await WslspConexion.ObtenerCuitEmpresaAsync(db, ct);
    if(!testing && cuit == 0)
    {
      return new CtxWslsp { Error = "No se pudo determinar el CUIT de la empresa." };
    }

    // The delegate captures config, CUIT and the testing flag, so a requested ticket matches the
    // CUIT placed in Auth.
    AfipTokenInfo tokenInfo = await tokenCache.GetAsync(alias, cuit, "wslsp",
      () => WslspConexion.PedirTicketAsync(config, cuit, testing));

    // Upper-casing makes the text match case-insensitive, e.g. "Liq. pollo" becomes "LIQ. POLLO"
    // and sets esAvicola even when the type code is not 157.
    string obs = (mov.Observ ?? string.Empty).ToUpperInvariant();
    bool esAvicola = tbl.Codigo == 157 || obs.Contains("AVICOLA") || obs.Contains("POLLO");

    return new CtxWslsp
    {
      Alias     = alias,
      Asient    = asient,
      PtoVta    = ptoVta,
      Numero    = numero,
      CodCom    = tbl.Codigo,
      Nrocae    = mov.Nrocae.Trim(),
      Cuit      = cuit,
      Token     = tokenInfo.Token,
      Sign      = tokenInfo.Sign,
      UrlService = config.UrlService,
      EsAvicola  = esAvicola
    };
  }

  private static async Task<(bool ok, string detalle, ConsultaWslsp data)> ConsultarAsync(CtxWslsp ctx, CancellationToken ct)
  {
    // Cancellation is checked once before the SOAP calls, which do not receive the token.
    ct.ThrowIfCancellationRequested();

    WSLSP.LspPortTypeClient ws = new WSLSP.LspPortTypeClient(
      WSLSP.LspPortTypeClient.EndpointConfiguration.LspPort, ctx.UrlService);
    WSLSP.Auth auth = new WSLSP.Auth { cuit = ctx.Cuit, token = ctx.Token, sign = ctx.Sign };

    // One request object serves both queries; a type code of 0 is sent as 180, while any other
    // code, e.g. 186, is sent unchanged.
    WSLSP.ConsultarLiquidacionPorNroComprobanteSolicitud sol = new WSLSP.ConsultarLiquidacionPorNroComprobanteSolicitud
    {
      puntoVenta       = ctx.PtoVta,
      nroComprobante   = ctx.Numero,
      tipoComprobante  = ctx.CodCom == 0 ? (short)180 : ctx.CodCom
    };

    ConsultaWslsp consulta = new ConsultaWslsp();

    if(ctx.EsAvicola)
    {
      WSLSP.consultarLiquidacionAvicolaPorNroCompResponse resAv =
        await ws.consultarLiquidacionAvicolaPorNroCompAsync(auth, sol);
      consulta.Avicola = resAv.respuesta;
      return ValidarAvicola(consulta.Avicola, ctx.Nrocae);
    }

    WSLSP.consultarLiquidacionPorNroComprobanteResponse resGan =
      await ws.consultarLiquidacionPorNroComprobanteAsync(auth, sol);
    consulta.Ganadera = resGan.respuesta;
    return ValidarGanadera(consulta.Ganadera, ctx.Nrocae);
  }

  /// <summary>
  /// Checks run in order: null response, already an adjustment, no header (service errors), then
  /// CAE mismatch; the data holder is returned even on failure.
  /// </summary>
  private static (bool ok, string detalle, ConsultaWslsp data) ValidarGanadera(
    WSLSP.LiquidacionDetalleRespuesta r, string nrocae)
  {
    ConsultaWslsp data = new ConsultaWslsp { Ganadera = r };
    if(r == null)
    {
      return (false, "No es una liquidación pecuaria", data);
    }
    if(r.ajuste != null)
    {
      return (false, "Un ajuste no se puede volver a ajustar.", data);
    }
    if(r.cabecera == null)
    {
      return (false, "No se puedo consultar la liquidación: " + ArmarErrores(r.errores), data);
    }
    // Compared as text, so a stored CAE with leading zeros or other characters would not match
    // AFIP's numeric value.
    if(r.cabecera.cae.ToString(CultureInfo.InvariantCulture).Trim() != nrocae)
    {
      return (false, "El CAE del sistema es diferente en Afip: " + r.cabecera.cae, data);
    }
    System.Text.StringBuilder det = new System.Text.StringBuilder();
    det.AppendLine("Comprobante...........: " + r.emisor.puntoVenta + " - " + r.emisor.nroComprobante);
    det.AppendLine("Fecha proceso de AFIP.: " + r.cabecera.fechaProcesoAFIP.ToShortDateString());
    det.AppendLine("Numero de CAE.........: " + r.cabecera.cae);
    det.AppendLine("Emisor................: " + r.emisor.razonSocial);
    det.AppendLine("Importe Bruto.........: " + r.resumenTotales.importeBruto);
    det.AppendLine("Total Neto............: " + r.resumenTotales.importeTotalNeto);
    return (true, det.ToString(), data);
  }

  /// <summary>
  /// Same sequence as ValidarGanadera without the check on an existing adjustment, and a shorter
  /// summary.
  /// </summary>
  private static (bool ok, string detalle, ConsultaWslsp data) ValidarAvicola(
    WSLSP.LiquidacionAvicolaDetalleRespuesta r, string nrocae)
  {
    ConsultaWslsp data = new ConsultaWslsp { Avicola = r };
    if(r == null)
    {
      return (false, "No es una liquidación avicola", data);
    }
    if(r.cabecera == null)
    {
      return (false, "No se puedo consultar la liquidación avicola: " + ArmarErrores(r.errores), data);
    }
    if(r.cabecera.cae.ToString(CultureInfo.InvariantCulture).Trim() != nrocae)
    {
      return (false, "El CAE del sistema es diferente en Afip: " + r.cabecera.cae, data);
    }
    System.Text.StringBuilder det = new System.Text.StringBuilder();
    det.AppendLine("Comprobante...........: " + r.emisor.puntoVenta + " - " + r.emisor.nroComprobante);
    det.AppendLine("Numero de CAE.........: " + r.cabecera.cae);
    return (true, det.ToString(), data);
  }

  /// <summary>
  /// Applies the same 0-to-180 fallback as ConsultarAsync when querying the last number; a missing
  /// respuesta yields 0.
  /// </summary>
  private static async Task<int> ConsultarUltimoAsync(WSLSP.LspPortTypeClient ws, WSLSP.Auth auth, int ptoVta, short codCom)
  {
    WSLSP.ConsultarUltNroComprobantePorPtoVtaSolicitud sol = new WSLSP.ConsultarUltNroComprobantePorPtoVtaSolicitud
    {
      puntoVenta     = ptoVta,
      tipoComprobante = codCom == 0 ? (short)180 : codCom
    };
    WSLSP.consultarUltimoNroComprobantePorPtoVtaResponse res = await ws.consultarUltimoNroComprobantePorPtoVtaAsync(auth, sol);
    return (int)(res.respuesta?.nroComprobante ?? 0);
  }

  /// <summary>PPPPNNNNNNNNL -> punto de venta (4), número (8) y letra (1).</summary>
  private static (int ptoVta, int numero, string letra) ParseNrocom(string nrocom)
  {
    // E.g. "000300000042A" gives (3, 42, "A"); characters after the thirteenth are ignored, and
    // non-digits in the first twelve make int.Parse throw into the callers' catch.
    string num = (nrocom ?? string.Empty).Trim();
    if(num.Length < 13)
    {
      // Short or null input falls back to point of sale 0, number 0 and letter "A", which then
      // drive the type lookup and the AFIP query.
      return (0, 0, "A");
    }
    int pto  = int.Parse(num.Substring(0, 4), CultureInfo.InvariantCulture);
    int comp = int.Parse(num.Substring(4, 8), CultureInfo.InvariantCulture);
    string letra = num.Substring(12, 1);
    return (pto, comp, letra);
  }

  private static decimal? ParseBarras(string valor)
  {
    if(string.IsNullOrWhiteSpace(valor))
    {
      return null;
    }
    // NumberStyles.Any with the invariant culture accepts signs, decimals and thousands
    // separators, e.g. "1,234.5" gives 1234.5; anything unparseable gives null.
    if(decimal.TryParse(valor.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d))
    {
      return d;
    }
    return null;
  }

  /// <summary>
  /// Each error becomes one line as code, dash and description, e.g. code 5 with "X" gives "5-X"; a
  /// null or empty list yields the generic message.
  /// </summary>
  private static string ArmarErrores(WSLSP.CodigoDescripcion[] errores)
  {
    if(errores == null || errores.Length == 0)
    {
      return "No se pudo ajustar a cero";
    }
    return string.Join(Environment.NewLine, errores.Select(e => e.codigo + "-" + e.descripcion));
  }
}
