/*
 * Serves the retentions the company has made. One method issues an F.2005 certificate for a single
 * retention and records it on its Detretenciones row. The other builds the listing for a date
 * range, with regime names, certificate state and totals per regime. Both read retention rows
 * through this.retenciones.ConsultarAsync and match each row to an obligation from
 * LeerObligacionesAsync by the key "RET:" plus the trimmed retention voucher code. The listing
 * shows the certificate state that issuance saves, and both methods log exceptions and return them
 * through Mal with a message instead of rethrowing.
 */
using Microsoft.EntityFrameworkCore;
using Comunes;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.Impuestos;

namespace SabioAPI.Services.Impuestos
{
    public partial class ImpuestosService : ServiceErrorBase, IImpuestosService
    {
        /// <summary>
        /// Emite por ARCA (F.2005) el certificado de una retención hecha, con los datos del comprobante
        /// que carga el pedido, y lo registra en Detretenciones.
        /// </summary>
        public async Task<ImpuestosCertificadoDTO> EmitirCertificadoAsync(int numint, ImpuestosCertificadoPedidoDTO pedido, CancellationToken ct = default)
        {
            // Built before the try so the catch can still return it with Numint and Tipo filled.
            ImpuestosCertificadoDTO respuesta = new ImpuestosCertificadoDTO { Numint = numint, Tipo = "F.2005" };
            try
            {
                await using SabioDbContext.SabioDbContext db = this.dbFactory.CreateDbContext(this.Alias);
                // The Detretenciones row is loaded with tracking because it is updated and saved
                // after a successful issuance. The date comes from VstRetenciones and limits the
                // source query to that one day.
                var detalle = await db.Detretenciones.FirstOrDefaultAsync(d => d.Numint == numint, ct);
                DateTime? dia = await db.VstRetenciones.AsNoTracking().Where(v => v.Numint == numint).Select(v => (DateTime?)v.Fecha).FirstOrDefaultAsync(ct);
                if (detalle == null || dia == null)
                    return Mal(respuesta, "No se encontró la retención.");
                // Stops a second issuance once the stored state is "Emitido".
                if (detalle.Cerest == "Emitido")
                    return Mal(respuesta, "La retención ya tiene el certificado emitido.");

                // Reads only the retention's own day, so the wanted row is then picked out of that
                // day's rows by Numint.
                RetencionesResponseDTO leido = await this.retenciones.ConsultarAsync(new RetencionesFiltrosDTO
                {
                    Tipo = TipoRetencionHecha,
                    FechaDesde = dia.Value.Date,
                    FechaHasta = dia.Value.Date
                });
                RetencionFilaDTO? fila = leido.Filas.FirstOrDefault(f => f.Numint == numint);
                if (fila == null)
                    return Mal(respuesta, "No se encontró la retención.");
                // For example, a voucher code " 123 " gives the key "RET:123". An obligation
                // without RegimenSire cannot fill the request's Regimen, so it is rejected.
                ImpuestosObligacionDTO? obligacion = (await LeerObligacionesAsync(db, ct)).FirstOrDefault(x => x.Clave == "RET:" + fila.ComproRetencion.Trim());
                if (obligacion?.RegimenSire == null)
                    return Mal(respuesta, "El régimen de la retención no tiene régimen de ARCA.");
                // Takes the first company row's CUIT. Both CUITs pass through Solo before they are
                // sent.
                string? cuitEmpresa = await db.Empresas.AsNoTracking().Select(e => e.Cuit).FirstOrDefaultAsync(ct);

                // The comprobante fields come from the caller's pedido. A non-numeric
                // TipoComprobante is sent as 0, and a non-numeric Condicion is sent as null.
                respuesta = await this.fiscales.EmitirF2005Async(db, this.Alias, new ImpuestosF2005RequestDTO
                {
                    Regimen = obligacion.RegimenSire.Value,
                    CuitAgente = Solo(cuitEmpresa),
                    CuitRetenido = Solo(fila.Cuit),
                    Fecha = fila.Fecha,
                    Base = fila.Base,
                    Importe = fila.Total,
                    Comprobante = pedido.Numero,
                    FechaComprobante = pedido.Fecha,
                    ImporteComprobante = pedido.Importe,
                    TipoComprobante = long.TryParse(pedido.TipoComprobante, out long tipo) ? tipo : 0,
                    Condicion = long.TryParse(pedido.Condicion, out long condicion) ? condicion : null
                }, ct);
                // The DTO returned by EmitirF2005Async replaces respuesta, so Numint and Tipo are
                // set again.
                respuesta.Numint = numint;
                respuesta.Tipo = "F.2005";
                // Only a successful issuance writes the number, code, state and today's date. A
                // failed one leaves the row unchanged, so a later call can try again.
                if (respuesta.Emitido)
                {
                    detalle.Certif = respuesta.Numero;
                    detalle.Cercod = respuesta.Codigo;
                    detalle.Cerest = "Emitido";
                    detalle.Cerfec = DateTime.Today;
                    // CancellationToken.None means that once the certificate has been issued, a
                    // cancelled request does not skip recording it.
                    await db.SaveChangesAsync(CancellationToken.None);
                }
            }
            catch (Exception e)
            {
                MyLogger.logger.Error(e, "ImpuestosService.EmitirCertificadoAsync");
                return Mal(respuesta, "No se pudo emitir el certificado.");
            }
            return respuesta;
        }

        public async Task<ImpuestosRetencionesDTO> RetencionesAsync(DateTime desde, DateTime hasta, CancellationToken ct)
        {
            ImpuestosRetencionesDTO respuesta = new ImpuestosRetencionesDTO();
            try
            {
                // Reads every retention row in the range, with the time of day dropped from both
                // bounds.
                RetencionesResponseDTO leido = await this.retenciones.ConsultarAsync(new RetencionesFiltrosDTO
                {
                    Tipo = 7,
                    FechaDesde = desde.Date,
                    FechaHasta = hasta.Date
                });

                // An error from the source is passed on as it is, before any database access.
                if (!leido.Success)
                {
                    respuesta.Success = false;
                    respuesta.Error = leido.Error;
                    return respuesta;
                }

                await using SabioDbContext.SabioDbContext db = this.dbFactory.CreateDbContext(this.Alias);

                List<ImpuestosObligacionDTO> obligaciones = await LeerObligacionesAsync(db, ct, null);

                List<int> numints = leido.Filas.Select(f => f.Numint).ToList();
                // Certificate data for all listed retentions comes back in one query, keyed by
                // Numint. A duplicate Numint makes ToDictionaryAsync throw, which ends in the
                // catch.
                var certificados = await db.Detretenciones
                    .AsNoTracking()
                    .Where(d => numints.Contains(d.Numint))
                    .Select(d => new { d.Numint, d.Certif, d.Cercod, d.Cerest, d.Cerfec, d.Cerdet })
                    .ToDictionaryAsync(d => d.Numint, ct);

                // Newest first, and the higher Numint first when the dates are equal.
                foreach (RetencionFilaDTO f in leido.Filas.OrderByDescending(x => x.Fecha).ThenByDescending(x => x.Numint))
                {
                    // A row with no matching obligation keeps a null Via and RegimenSire, and its
                    // name falls back to the payment's values.
                    ImpuestosObligacionDTO obligacion = obligaciones.FirstOrDefault(x => x.Clave == "RET:" + f.ComproRetencion.Trim());
                    certificados.TryGetValue(f.Numint, out var certificado);
                    string certificadoTipo = TipoCertificado(obligacion?.Via);
                    bool certificadoPropio = certificadoTipo == "F.2005";

                    // When Alicuota is 0 and Base is not, the rate is derived, e.g. Total 30 over
                    // Base 1000 gives 3.00. Certificate state: "A-122R" gives "Organismo", any
                    // other non-F.2005 type gives "Propio", F.2005 with no stored state gives
                    // "Pendiente", and otherwise the stored Cerest is shown.
                    respuesta.Filas.Add(new ImpuestosRetencionFilaDTO
                    {
                        Numint = f.Numint,
                        Asiento = f.Asiento,
                        Fecha = f.Fecha,
                        Compro = f.Compro,
                        Nrocom = f.Nrocom,
                        Proveedor = f.Titular,
                        Cuit = f.Cuit,
                        ComproRetencion = f.ComproRetencion,
                        //Todas las filas de un régimen presentan el mismo nombre: se toma el
                        //de la plantilla, y solo si no hay, el que traía el pago.
                        Regimen = obligacion?.Nombre ?? f.NombreRetencion ?? f.ComproRetencion,
                        Via = obligacion?.Via,
                        Base = f.Base,
                        Alicuota = f.Alicuota != 0 || f.Base == 0 ? f.Alicuota : Math.Round((f.Total / f.Base) * 100M, 2),
                        Retenido = f.Total,
                        Minimo = f.Minimo,
                        YaRetenido = f.YaRetenido,
                        PagadoMes = f.PagadoMes,
                        Constancia = f.NumeroConstancia,
                        CertificadoTipo = certificadoTipo,
                        TotalPago = f.Monto,
                        RegimenSire = obligacion?.RegimenSire,
                        CertificadoEstado = certificadoTipo == "A-122R" ? "Organismo"
                            : !certificadoPropio ? "Propio"
                            : string.IsNullOrWhiteSpace(certificado?.Cerest) ? "Pendiente"
                            : certificado.Cerest,
                        CertificadoNumero = certificado?.Certif,
                        CertificadoCodigo = certificado?.Cercod,
                        CertificadoFecha = certificado?.Cerfec,
                        CertificadoDetalle = certificado?.Cerdet
                    });
                }

                // Groups by the trimmed voucher code, the same key used for matching. Name and Via
                // come from the group's first row, which is its newest because of the earlier
                // ordering, and groups are sorted by retained amount, largest first.
                respuesta.Totales = respuesta.Filas
                    .GroupBy(f => f.ComproRetencion.Trim())
                    .Select(g => new ImpuestosRegimenTotalDTO
                    {
                        Clave = "RET:" + g.Key,
                        Nombre = g.First().Regimen,
                        Via = g.First().Via,
                        Cantidad = g.Count(),
                        Importe = g.Sum(x => x.Retenido)
                    })
                    .OrderByDescending(t => t.Importe)
                    .ToList();

                // Counts F.2005 rows not yet "Emitido", so "Pendiente" and any other stored state
                // are both counted.
                respuesta.SinCertificado = respuesta.Filas.Count(f => f.CertificadoTipo == "F.2005" && f.CertificadoEstado != "Emitido");
            }
            catch (Exception e)
            {
                // The partly filled respuesta is returned with the error, so rows added before the
                // failure may still be present.
                MyLogger.logger.Error(e, "ImpuestosService.RetencionesAsync");
                return Mal<ImpuestosRetencionesDTO>(respuesta, "No se pudieron leer las retenciones.");
            }

            return respuesta;
        }
    }
}
