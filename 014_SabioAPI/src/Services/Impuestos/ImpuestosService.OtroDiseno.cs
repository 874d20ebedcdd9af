/*
 * Runs tax operations against a database context that the factory opens for this.Alias. The public
 * read methods open a context and pass it to private helpers of the same name, and the two action
 * methods use one context for all their steps. EmitirCertificadoAsync checks a withholding row,
 * its obligation, its payment and the request, asks the fiscal services for the certificate and
 * writes the outcome back on the row. BajarArchivoAsync finds the obligation's export format,
 * builds one month's export, stamps the consecutive number and has the accounting service render
 * it. In both actions, failed checks and caught exceptions come back as the result DTO with an
 * error title set by Mal.
 */
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.Impuestos;
using SabioDbContext;

namespace SabioAPI.Services.Impuestos
{
    public partial class ImpuestosService(
        IImpuestosF2005Service f2005,
        IImpuestosServiciosFiscales servicios,
        ISecretosArcaReader arca,
        IContabilidadRetencionesService retenciones,
        SabioAPI.Interfaces.ITotalBiddService totalBidd,
        QuataTia.DTOs.DTOModels.ResponseModelService<SqlDataProvider> data,
        IImpuestosContabilidadService contabilidad,
        IContabilidadContextFactory contextFactory)
        : ServiceErrorBase, IImpuestosService
    {
        #region Primitivas

        /// <summary>
        /// Opens its own context, which is disposed once the helper finishes; the helper returns
        /// null when no credentials are read for the alias.
        /// </summary>
        public async Task<ImpuestosConexionEstadoDTO?> ApiEstadoAsync(CancellationToken ct)
        {
            using SabioDbContext.SabioDbContext context = contextFactory.CreateDbContext(this.Alias);
            return await this.ApiEstadoAsync(context, ct);
        }

        public async Task<List<ImpuestosControlDTO>> LeerControlAsync(CancellationToken ct)
        {
            using SabioDbContext.SabioDbContext context = contextFactory.CreateDbContext(this.Alias);
            return await this.LeerControlAsync(context, ct);
        }

        public async Task<List<ImpuestosObligacionDTO>> LeerObligacionesAsync(CancellationToken ct)
        {
            using SabioDbContext.SabioDbContext context = contextFactory.CreateDbContext(this.Alias);
            return await this.LeerObligacionesAsync(context, ct);
        }

        #endregion

        #region Acciones

        public async Task<ImpuestosCertificadoDTO> EmitirCertificadoAsync(int numint, ImpuestosCertificadoPedidoDTO pedido, CancellationToken ct)
        {
            ImpuestosCertificadoDTO resultado = new();

            try
            {
                // The context is created inside the try, so a failure to create it is logged and
                // returned as an error.
                await using SabioDbContext.SabioDbContext context = contextFactory.CreateDbContext(this.Alias);

                var fila = await context.Detretenciones.FirstOrDefaultAsync(d => d.Numint == numint, ct);

                if (fila == null)
                {
                    return this.Mal(resultado, "No se encontró la retención.");
                }

                // A row already marked "Emitido" is never requested again; null, "Error" or any
                // other state lets the request go ahead.
                if (fila.Cerest == "Emitido")
                {
                    return this.Mal(resultado, "Esta retención ya tiene su certificado.");
                }

                // "Incierto" also blocks a new request, because the earlier call may have issued a
                // certificate.
                if (fila.Cerest == "Incierto")
                {
                    return this.Mal(resultado, "La última vez ARCA no contestó y el certificado pudo haber salido. Revisalo en SIRE antes de volver a pedirlo.");
                }

                var obligaciones = await this.LeerObligacionesAsync(context, ct);
                // The obligation must match both the retention code and the type; if several
                // match, the first one is used.
                var obligacion = obligaciones.FirstOrDefault(o => o.Codigo == fila.Codret && o.Tipo == fila.Tipo);

                // A missing obligation also ends up here, since null is not "SIRE"; Via is already
                // uppercased by LeerObligacionesAsync.
                if (obligacion?.Via != "SIRE")
                {
                    return this.Mal(resultado, "La vía de esta retención no es SIRE. Cambiala en Obligaciones y conexiones.");
                }

                // Takes the first movement of the same asiento joined to its account, for the
                // fallback date, the withheld party's Cuit and the Boole1 flag used for the
                // regime.
                var pago = await (from m in context.Movcontables.AsNoTracking()
                                  join c in context.Cuentas.AsNoTracking()
                                     on m.Numtit equals c.Numint
                                  where m.Asient == fila.Asient
                                  select new { m.Fecha, m.Nrocom, c.Cuit, c.Boole1 })
                                 .FirstOrDefaultAsync(ct);

                if (pago == null)
                {
                    return this.Mal(resultado, "No se encontró el pago de la retención.");
                }

                if (string.IsNullOrWhiteSpace(pedido.Numero) || pedido.Importe <= 0)
                {
                    return this.Mal(resultado, "Faltan el número o el importe del comprobante.");
                }

                // Only voucher types 1 to 4 need the pattern: "00001-00001234" passes and "1-1234"
                // fails. Other types accept any number that is not blank.
                if (pedido.TipoComprobante is 1 or 2 or 3 or 4 &&
                    !Regex.IsMatch(pedido.Numero.Trim(), @"^\d{5}-\d{8}$"))
                {
                    return this.Mal(resultado, "El número va así: 00001-00001234.");
                }

                // The mining regime is used only when the account's Boole1 is true and
                // RegimenSireMinero has a value, which LeerObligacionesAsync sets only when
                // TieneMineros. With Boole1 true and no mining code, RegimenSire is used.
                int? regimen = pago.Boole1 == true && obligacion.RegimenSireMinero.HasValue ? obligacion.RegimenSireMinero : obligacion.RegimenSire;

                if (regimen == null)
                {
                    return this.Mal(resultado, "Falta el código de régimen de SIRE. Cargalo en Obligaciones y conexiones.");
                }

                // Queries the retentions service with type 7 for the same asiento and comprobante
                // to get the taxable base of this row.
                var detalle = await retenciones.ConsultarAsync(new RetencionesFiltrosDTO
                {
                    Tipo = 7,
                    Asiento = fila.Asient,
                    Compro = fila.Compro,
                });

                // When the row is not found among the results, the base sent is 0.
                var fila7 = detalle.Filas.FirstOrDefault(x => x.Numint == numint);
                // Uses the Cuit of the first company row; the request gets an empty string if
                // there is none.
                string? cuit = await context.Empresas.AsNoTracking().Select(e => e.Cuit).FirstOrDefaultAsync(ct);

                ImpuestosCertificadoDTO certificado = await servicios.EmitirF2005Async(context, this.Alias, new ImpuestosF2005RequestDTO
                {
                    CuitAgente = cuit ?? string.Empty,
                    CuitRetenido = pago.Cuit ?? string.Empty,
                    Regimen = regimen.Value,
                    Fecha = fila.Fecha ?? pago.Fecha,
                    Base = fila7?.Base ?? 0,
                    Importe = fila.Total.GetValueOrDefault(),
                    Comprobante = pedido.Numero,
                    TipoComprobante = pedido.TipoComprobante,
                    FechaComprobante = pedido.Fecha,
                    ImporteComprobante = pedido.Importe,
                    Condicion = pedido.Condicion

                }, ct);

                // Emitido takes precedence over Incierto; anything else is stored as "Error",
                // which the state checks above allow to be retried.
                fila.Cerest = certificado.Emitido ? "Emitido" : certificado.Incierto ? "Incierto" : "Error";
                fila.Certif = certificado.Numero;
                fila.Cercod = certificado.Codigo;
                fila.Cerfec = DateTime.Now;
                string? detalleMensaje = certificado.Mensaje ?? certificado.Error?.Detail;

                // Detail is cut to 300 characters: a 450-character message keeps its first 300.
                fila.Cerdet = detalleMensaje != null && detalleMensaje.Length > 300
                    ? detalleMensaje[..300]
                    : detalleMensaje;

                // Saved with CancellationToken.None, so cancelling ct here does not stop recording
                // the outcome of a call already made.
                await context.SaveChangesAsync(CancellationToken.None);

                return certificado;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImpuestosService.EmitirCertificadoAsync");
                return this.Mal(resultado, "No se pudo pedir el certificado.");
            }
        }

        public async Task<ImpuestosArchivoDTO> BajarArchivoAsync(ImpuestosPeriodoRequestDTO pedido, CancellationToken ct)
        {
            // This context is created outside the try, so a failure to create it reaches the
            // caller instead of Mal.
            await using SabioDbContext.SabioDbContext context = contextFactory.CreateDbContext(this.Alias);
            ImpuestosArchivoDTO resultado = new();

            try
            {
                var obligaciones = await this.LeerObligacionesAsync(context, ct);
                ImpuestosObligacionDTO? obligacion = obligaciones.FirstOrDefault(o => o.Codigo == pedido.Codigo);

                // Rejects both an unknown code and an obligation with no Formato.
                if (obligacion?.Formato == null)
                {
                    return this.Mal(resultado, "Este impuesto no genera un archivo para Aplicativo.");
                }

                // Covers the whole month: for Mes 2 in a non-leap year, desde is the 1st and hasta
                // the 28th. A Mes outside 1 to 12 throws here and is caught below.
                DateTime desde = new(pedido.Anio, pedido.Mes, 1);
                DateTime hasta = desde.AddMonths(1).AddDays(-1);

                var detalle = await data.GetExportacionAsync(
                    (ExportacionFormato)obligacion.Formato, desde, hasta, 0, 0);
                // Only the first file is used; if there is none, the casco below gets empty
                // defaults.
                var archivo = detalle.Archivos.FirstOrDefault();

                // The consecutive goes into whichever field the file type has; other file types
                // ignore it.
                switch (archivo)
                {
                    case Exportacion191FlexDTO flex:
                        flex.NroConsecutivoLRE = pedido.Consecutivo;
                        break;
                    case Exportacion2004GeneralDTO cedular:
                        cedular.NroControlCedular = pedido.Consecutivo;
                        break;
                }

                // Copies the chosen file into a plain ArchivoExportacionDTO, with the generation
                // time taken as UTC minus three hours and formatted as text.
                var archivoCasco = new ArchivoExportacionDTO
                {
                    NombreOriginalArchivo = archivo?.NombreOriginalArchivo ?? String.Empty,
                    Excepciones = archivo?.Excepciones,
                    RegistrosEnviados = 0, // no uso este campo para generar el archivo
                    FechaGeneracion = DateTime.UtcNow
                                 .AddHours(-3)
                                 .ToString("yyyy-MM-dd HH:mm:ss"),
                    CodigoSistema = archivo?.CodigoSistema ?? String.Empty,
                    ListaRegistros = archivo?.ListaRegistros ?? [],
                };

                // Totals come from the export detail, and the single copied file is wrapped in a
                // one-element list.
                var respuesta = new ExportacionCombinadaResponse
                {
                    Total = detalle.Totales.Total,
                    Abc = detalle.Totales.Abc,
                    Archivos = [archivoCasco] 
                };

                // The accounting service builds the returned DTO, and the request's period, year
                // and code are then stamped onto it.
                resultado = contabilidad.ArchivoF(respuesta);
                resultado.Periodo = pedido.Mes;
                resultado.Anio = pedido.Anio;
                resultado.Codigo = pedido.Codigo;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImpuestosService.BajarArchivoAsync");
                return this.Mal(resultado, "No se pudo generar el archivo.");
            }

            return resultado;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns null without querying the database when no credentials are read for the alias.
        /// </summary>
        private async Task<ImpuestosConexionEstadoDTO?> ApiEstadoAsync(SabioDbContext.SabioDbContext context, CancellationToken ct)
        {
            if (await arca.LeerAsync(this.Alias) == null)
            {
                return null;
            }

            var configuracion = await context.AfipconfigModels.AsNoTracking().FirstOrDefaultAsync(ct);
            var fecha = configuracion?.Fexpiracion;
            var sesion = await context.AfipsesionModels.AsNoTracking().FirstOrDefaultAsync(ct);

            // Caducado compares the stored expiry text with local time, and null or unparseable
            // text counts as not expired. SesionActiva compares the first session's expiry with
            // UTC. Caduca passes the raw text on, or "" when there is none.
            return new ImpuestosConexionEstadoDTO
            {
                Caducado = fecha != null && DateTime.TryParse(fecha, out DateTime expiracion) && expiracion <= DateTime.Now,
                SesionActiva = sesion != null && sesion.Expiracion > DateTime.UtcNow,
                Caduca = fecha ?? "",
            };
        }

        private async Task<List<ImpuestosControlDTO>> LeerControlAsync(SabioDbContext.SabioDbContext context, CancellationToken ct)
        {
            // Joins on the view's SCI key, built from the retention as zero-padded year and month,
            // code and type separated by "|". For example, Mes 3, Codret 15 and Tipo 2 give
            // "<anio>|03|15|2". Each matching retention row yields one entry.
            var lista = await (from v in context.ImpuestosControlViewModels.AsNoTracking()
                               join d in context.Detretenciones.AsNoTracking()
                                    on v.SCI equals
                                        d.Anio.ToString().PadLeft(4, '0') + "|" + d.Mes.ToString().PadLeft(2, '0') + "|" +
                                        d.Codret.ToString() + "|" + d.Tipo.ToString()
                               select new ImpuestosControlDTO
                               {
                                   Anio = d.Anio,
                                   Mes = d.Mes,
                                   Codigo = d.Codret,
                                   Tipo = d.Tipo,
                                   Importe = v.Importe,
                                   Obligatorio = v.Obligatorio,
                                   CuentaSire = v.Encontrada,
                                   ValidaCertificado = v.ValidaCertificado,
                                   MotivoNoValida = v.MotivoNoValida,
                               }).ToListAsync(ct);

            foreach (var item in lista)
            {
                // The load state is worked out in memory for each item after the query has run.
                item.EstadoCarga = this.EstadoPresentacion(item.Anio, item.Mes).Estado.ToString();
            }

            return lista;
        }

        private async Task<List<ImpuestosObligacionDTO>> LeerObligacionesAsync(SabioDbContext.SabioDbContext context, CancellationToken ct)
        {
            // Joins the obligation view to the retention types on the text of Codret against
            // Codigo, and the parsed OtroId against Numint.
            var lista = await (from v in context.ImpuestosObligacionViewModels.AsNoTracking()
                               join d in context.DetipretencionesModels.AsNoTracking()
                                    on new { A = v.Codret.ToString(), B = int.Parse(v.OtroId) } equals
                                        new { A = d.Codigo!, B = d.Numint }
                               select new ImpuestosObligacionDTO
                               {
                                   Codigo = v.Codret,
                                   Nombre = d.Nombre ?? "",
                                   Via = (v.OtroPresentacion ?? "").ToUpper(),
                                   FechaPresentacion = v.FechaPresentacion,
                                   FechaMaxima = v.FechaLimite1,
                                   RegimenSire = v.Cedular,
                                   RegimenSireMinero = v.TieneMineros ? v.CedularMinero : null,
                                   CedularMinero = v.CedularMinero,
                                   TieneMineros = v.TieneMineros,
                                   Tipo = d.Tipo,
                                   Formato = v.Formato,
                                   Obligatorio = v.Obligatorio,
                                   FechaAltaPeriodica = v.FechaDeAlta,
                                   FechaBajaPeriodica = v.FechaDeBaja
                               }).ToListAsync(ct);

            return lista;
        }

        /// <summary>
        /// Sets only the error title and returns the same instance, so callers can reject in a
        /// single return statement.
        /// </summary>
        private T Mal<T>(T resultado, string texto) where T : QuataTia.DTOs.DTOModels.ResponseModelDTO
        {
            resultado.Error = new ProblemDetail { Title = texto };

            return resultado;
        }
        #endregion
    }
}
