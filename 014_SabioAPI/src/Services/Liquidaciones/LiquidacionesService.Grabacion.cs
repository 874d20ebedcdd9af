/*
 * Builds, previews and saves accounting vouchers that settle sales for a liquidation use case, and
 * prints consignment listings. Preview and save both take an `armar` delegate that builds the sale
 * request for the use case. Preview asks the voucher service for the totals without saving
 * anything. Save hands `GrabarUnaVezAsync` to the idempotent executor, keyed by the request's
 * idempotency key. `MarcarLiquidadoAsync` stamps the new entry number on the settled source lines
 * and tax rows, and throws if another run claimed them first.
 */
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Liquidaciones;

/// <summary>
/// Liquidar desde el sistema: genera comprobantes contables que marcan como liquidado el comprobante
/// que aplica, con los datos por caso de uso (<see cref="LiquiCasoDeUso"/>).
/// </summary>
public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
{
   /// <summary>
   /// Saves a non-consignment liquidation. It passes `GrabarAsync` the form "frmLiquiNoConsig", a
   /// builder that closes over the request, and `request.Liquidar` as the data that carries the
   /// idempotency key.
   /// </summary>
   public Task<QuataTia.DTOs.Liquidaciones.LiquiGrabacionResponseDTO> GrabarNoConsigAsync(string useCase, QuataTia.DTOs.Liquidaciones.LiquiNoConsigLiquidarRequestDTO request)
   {
       return GrabarAsync(useCase, "frmLiquiNoConsig", (db, caso, alias) => ArmarLiquidacionACrearAsync(db, alias, caso, request), request.Liquidar);
   }

   /// <summary>
   /// Resolves the alias, opens that tenant's context, loads the use case, runs the builder and
   /// then asks the voucher service for the sale summary. Every failure comes back as a DTO with
   /// Success false instead of an exception.
   /// </summary>
   private async Task<QuataTia.DTOs.Liquidaciones.LiquiPrevisualizacionDTO> PrevisualizarAsync(string useCase, string form, Func<SabioDbContext.SabioDbContext, LiquiCasoDeUso, string, Task<(ArmadoLiquidacion, string)>> armar, QuataTia.DTOs.Liquidaciones.LiquiLiquidarDatosDTO datos)
   {
       try
       {
           string? alias = ObtenerAlias();
           // Without an alias no tenant database can be opened, so the method answers unauthorized
           // before touching any data.
           if (string.IsNullOrEmpty(alias)) return new() { Success = false, Error = ServiceErrorBase.CreateUnauthorizedError() };

           using var db = _sabioDbContextFactory.CreateDbContext(alias);
           var (caso, error) = await GetCasoDeUsoLiquidacionAsync(db, useCase, form);
           if (caso == null) return new() { Success = false, Error = error };

           // The builder returns a null result plus a message when the data can't be liquidated,
           // and that message becomes the parameter error.
           var (armado, mensaje) = await armar(db, caso, alias);
           if (armado == null) return new() { Success = false, Error = ServiceErrorBase.CreateParameterError(mensaje) };

           var resumen = await _comprobantesContablesService.CalcularResumenVentaAsync(armado.Request, db);
           if (resumen == null) return new() { Success = false, Error = ServiceErrorBase.CreateParameterError("No se pudo calcular la liquidación. Revisá la cuenta y el comprobante del caso de uso.") };

           string compro = armado.Request.CodigoComprobante;
           string? label = await db.Comprobantes.AsNoTracking().Where(c => c.Codigo == compro).Select(c => c.Label).FirstOrDefaultAsync();
           // With code "LIQ" and label " Liquidación " this gives "LIQ-Liquidación". With no
           // matching voucher the label is null, giving "LIQ-".
           string descriCorta = compro + "-" + label?.Trim();
           string numero = string.Empty;
           // A number is shown only when the user can't type it and a talonario is set. For
           // talonario 3 it reads sequence GEN_TAL3, and with Boca 2 and next value 154 it shows
           // "0002-00000154".
           if (!armado.NumeroEditable && armado.Talonario > 0)
           {
               int siguiente = await _pkSequenceService.PeekByNameAsync(db, $"GEN_TAL{armado.Talonario}");
               numero = $"{armado.Boca:D4}-{siguiente:D8}";
           }
           // The first tax detail of type 2 with a non-zero amount is shown as the IIBB retention.
           // If there is none, amount and rate show as 0.
           var retencionIibb = resumen.Percepciones.Detalle.FirstOrDefault(d => d.Tipo == 2 && d.Monto != 0m);
           var informadas = armado.Request.PercepcionesInformadas;
           return new QuataTia.DTOs.Liquidaciones.LiquiPrevisualizacionDTO
           {
               Titulo = "Genera: " + descriCorta,
               Leyendas = ["A continuación se va a generar una liquidación.", "Comprobante: " + descriCorta],
               Comprobante = compro,
               Fecha = armado.Request.Cabecera.Fecha,
               Numero = numero,
               NumeroEditable = armado.NumeroEditable,
               Neto = resumen.Neto,
               Iva = resumen.Iva,
               Comision = resumen.Descuento,
               RetencionIibb = retencionIibb?.Monto ?? 0m,
               RetencionIibbAlicuota = retencionIibb?.Alicuo ?? 0m,
               MuestraRetencionIibb = armado.Config.CalculaPercepIIBBNLP,
               PercepcionIibbVentas = informadas?.IibbMonto ?? 0m,
               MuestraPercepcionIibb = caso.ConPerIBr != 0 || caso.EsConsig && caso.ConPerIBr2 != 0,
               PercepcionMunicipalVentas = informadas?.MunicipalMonto ?? 0m,
               MuestraPercepcionMunicipal = caso.ConPerMun != 0,
               Total = resumen.Total
           };
       }
       catch (Exception ex)
       {
           // Any exception is logged with the use case and turned into a generic 500 error.
           Comunes.MyLogger.logger.Error(ex, "Liquidaciones: vista previa de la liquidación {UseCase}", useCase);
           return new() { Success = false, Error = ServiceErrorBase.CreateGenericError("No se pudo preparar la liquidación.", ex, 500) };
       }
   }

   /// <summary>
   /// Checks the alias first, then runs the one-time save through the idempotent executor.
   /// `r.Success` is passed as the success test. The last factory builds the reply telling the user
   /// this liquidation is already being saved.
   /// </summary>
   private async Task<QuataTia.DTOs.Liquidaciones.LiquiGrabacionResponseDTO> GrabarAsync(string useCase, string form, Func<SabioDbContext.SabioDbContext, LiquiCasoDeUso, string, Task<(ArmadoLiquidacion, string)>> armar, QuataTia.DTOs.Liquidaciones.LiquiLiquidarDatosDTO datos)
   {
       string? alias = ObtenerAlias();
       if (string.IsNullOrEmpty(alias)) return new() { Success = false, Error = ServiceErrorBase.CreateUnauthorizedError() };

       // The alias is read here and captured by the lambda, so the deferred save uses the same
       // tenant that was checked.
       var resultado = await _grabacionIdempotente.EjecutarAsync(datos.IdempotencyKey,
           () => GrabarUnaVezAsync(alias, useCase, form, armar),
           r => r.Success,
           () => new QuataTia.DTOs.Liquidaciones.LiquiGrabacionResponseDTO
           {
               Success = false,
               Error = ServiceErrorBase.CreateParameterError("Esta liquidación ya se está grabando. Esperá unos segundos y fijate en «En NLP» antes de volver a liquidar.")
           });
       return resultado;
   }

   /// <summary>
   /// Writes the by-amount detail rows first, then claims the source lines and the tax rows with
   /// conditional bulk updates. Each claim fails loudly if any row was taken by another
   /// liquidation.
   /// </summary>
   private static async Task MarcarLiquidadoAsync(SabioDbContext.SabioDbContext db, ArmadoLiquidacion armado, int asiento)
   {
       // Each tuple maps Item1 to Detrem, Item2 to Asient, Item3 to Reglon and Item4 to Monto, and
       // is linked to the new entry through Comliq.
       if (armado.PorMonto.Count > 0)
       {
           db.Det_Liquidaciones_X_Monto.AddRange(armado.PorMonto.Select(m => new SabioDbContext.Det_Liquidaciones_X_MontoModel
           {
               Detrem = m.Item1,
               Asient = m.Item2,
               Reglon = m.Item3,
               Monto = m.Item4,
               Comliq = asiento
           }));
           await db.SaveChangesAsync();
       }

       // `Distinct` drops repeated (entry, line) pairs so the count check below isn't inflated.
       // Grouping gives one bulk update per source entry.
       foreach (var g in armado.Renglones.Distinct().GroupBy(r => r.Item1))
       {
           List<short> reglones = g.Select(r => r.Item2).ToList();
           // Only lines whose Liqpro is null or 0 are updated. `ExecuteUpdateAsync` runs in the
           // database without the change tracker, so the returned count shows how many lines were
           // still free.
           int actualizados = await db.Detmovcontables
               .Where(d => d.Asient == g.Key && reglones.Contains(d.Reglon) && (d.Liqpro == null || d.Liqpro == 0))
               .ExecuteUpdateAsync(u => u.SetProperty(d => d.Liqpro, (int?)asiento));
           if (actualizados != reglones.Count)
               throw new InvalidOperationException($"Otra liquidación tomó la venta {g.Key} mientras se grababa. Volvé a consultar.");
       }

       // Same claim for the tax rows, grouped per entry and matched by Numimp. Duplicate (entry,
       // tax) pairs are removed first so the count check stays exact.
       foreach (var g in armado.Percepciones.Select(p => (p.Asiento, p.Numimp)).Distinct().GroupBy(p => p.Asiento))
       {
           List<int> impuestos = g.Select(p => p.Numimp).ToList();
           int actualizados = await db.Detimpuestos
               .Where(d => d.Asiento == g.Key && impuestos.Contains(d.Numimp) && (d.Liqpro == null || d.Liqpro == 0))
               .ExecuteUpdateAsync(u => u.SetProperty(d => d.Liqpro, (int?)asiento));
           if (actualizados != impuestos.Count)
               throw new InvalidOperationException($"Otra liquidación informó las percepciones de la venta {g.Key} mientras se grababa. Volvé a consultar.");
       }
   }

   /// <summary>
   /// Builds a one-line sale request. The line has quantity 1 and the given price, VAT and
   /// discount, and the dates desde and hasta go into Feccbu and Feccan.
   /// </summary>
   private async Task<QuataTia.DTOs.ComprobantesCon.GrabarVenComRequest> ArmarRequestAsync(SabioDbContext.SabioDbContext db, string alias, LiquiCasoDeUso caso, string compro, QuataTia.DTOs.Liquidaciones.LiquiLiquidarDatosDTO datos, short talonario, string numeroManual, string observ, string descri, decimal preuni, decimal iva, decimal descuento, DateTime desde, DateTime hasta, QuataTia.DTOs.Liquidaciones.LiquiPercepcionesInformadasDTO? totalesPercep, List<PercepcionALiquidar> percepciones)
   {
       // A key that isn't a GUID is replaced by a new one, so Nrodes always holds an upper-case
       // GUID.
       Guid clave = Guid.TryParse(datos.IdempotencyKey, out var parseada) ? parseada : Guid.NewGuid();
       // Currency is fixed to 1 at rate 1, and letter "A" is set only for a positive talonario.
       // Reported taxes are attached only when totals are given, flagging IIBB or municipal when
       // any listed percepción is of that kind.
       return new QuataTia.DTOs.ComprobantesCon.GrabarVenComRequest
       {
           CodigoComprobante = compro,
           IdempotencyKey = datos.IdempotencyKey,
           Cabecera = new QuataTia.DTOs.ComprobantesCon.GrabarVenComCabeceraDTO
           {
               Cuenta = caso.CtaCte,
               Fecha = (datos.Fecha ?? DateTime.Today).Date,
               Moneda = 1,
               Tasa = 1m,
               Obsolmedorn = observ,
               Talonario = talonario,
               TalonarioLetra = talonario > 0 ? "A" : null,
               NroComprobanteManual = numeroManual,
               TurnoCaja = await SabioAPI.Services.Domain.RechazoChequeNotaDebitoHelper.ObtenerTurnoCajaAbiertaAsync(db, _sistemaConfigService, alias, 0),
               Nrodes = clave.ToString().ToUpperInvariant(),
               Feccbu = desde.Date,
               Feccan = hasta.Date
           },
           Lineas =
           [
               new QuataTia.DTOs.ComprobantesCon.GrabarVenComLineaDTO
               {
                   // Price is rounded to 6 decimals. Strdes uses es-AR formatting, so a discount
                   // of 12.5 becomes "12,5".
                   Orden = 1,
                   Codart = caso.CodArt,
                   Descri = descri,
                   Cantid = 1m,
                   Preuni = Math.Round(preuni, 6),
                   Iva = iva,
                   Descue = descuento,
                   Strdes = descuento.ToString(System.Globalization.CultureInfo.GetCultureInfo("es-AR")),
                   DiscriminaIva = true
               }
           ],
           PercepcionesInformadas = totalesPercep != null
               ? new QuataTia.DTOs.ComprobantesCon.PercepcionesInformadasDTO
               {
                   IibbMonto = totalesPercep.Iibb,
                   IibbBase = totalesPercep.IibbBase,
                   HayIibb = percepciones.Any(p => !p.Municipal),
                   MunicipalMonto = totalesPercep.Municipal,
                   MunicipalBase = totalesPercep.MunicipalBase,
                   HayMunicipal = percepciones.Any(p => p.Municipal)
               }
               : null
       };
   }

   /// <summary>
   /// Compares at cent precision with `Math.Round`'s default to-even rounding: 10.004 and 10.001
   /// match, while 10.005 rounds to 10.00 and 10.015 to 10.02.
   /// </summary>
   private static bool IgualAlVisto(decimal calculado, decimal visto)
   {
       return Math.Round(calculado, 2) == Math.Round(visto, 2);
   }

   public async Task<QuataTia.DTOs.Reportes.ReporteArchivoDTO> ImprimirConsigAsync(string useCase, string listado, QuataTia.DTOs.Liquidaciones.LiquiConsigConsultaRequestDTO request)
   {
       // The file name is chosen before validation so that failure replies also carry one. Any
       // listado other than remitos gets "ventas-consignadas".
       string nombre = listado == ListadoRemitos ? "remitos-liquidados" : "ventas-consignadas";
       try
       {
           // Only the two listing constants are accepted.
           if (listado is not (ListadoVentas or ListadoRemitos)) return FalloImpresion(ServiceErrorBase.CreateParameterError("Listado inexistente."), nombre);

           string? alias = ObtenerAlias();
           if (string.IsNullOrEmpty(alias)) return FalloImpresion(ServiceErrorBase.CreateUnauthorizedError(), nombre);

           using var db = _sabioDbContextFactory.CreateDbContext(alias);
           var (caso, error) = await GetCasoDeUsoLiquidacionAsync(db, useCase, "frmLiquiConsig");
           if (caso == null) return FalloImpresion(error, nombre);

           // Reruns the consignment query with the same request, so the listing reflects current
           // data. The second tuple element is discarded.
           var (consulta, _) = await LiquiConsigConsultaAsync(db, caso, request);
           if (!consulta.Success) return FalloImpresion(consulta.Error, nombre);

           var filtros = await FiltrosConsigAsync(db, caso, request);
           // Both printers receive the same query result and filters and differ only in layout.
           return listado == ListadoRemitos
               ? await ImprimirRemitosConsigAsync(consulta, filtros, nombre)
               : await ImprimirVentasConsigAsync(consulta, filtros, nombre);
       }
       catch (Exception ex)
       {
           // Errors are logged with the listing and use case and returned as a generic 500 under
           // the chosen file name.
           Comunes.MyLogger.logger.Error(ex, "Liquidaciones: listado {Listado} de consignados {UseCase}", listado, useCase);
           return FalloImpresion(ServiceErrorBase.CreateGenericError("No se pudo armar el listado.", ex, 500), nombre);
       }
   }
}
