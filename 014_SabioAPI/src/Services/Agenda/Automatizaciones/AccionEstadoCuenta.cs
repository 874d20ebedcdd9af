using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.Cuentas;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    /// <summary>
    /// El estado de cuenta de cada cliente o proveedor: su saldo y sus comprobantes del período, tomados de la cuenta corriente,
    /// con el listado en un PDF adjunto.<br/>
    /// El armado se hace cliente por cliente, y por eso el envío trae la audiencia ya separada en uno por uno: si a un cliente le falla algo, no le toca a los demás.
    /// </summary>
    public sealed class AccionEstadoCuenta : IAutomatizacionAccion, IAutomatizacionPorDestinatario
    {
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly SabioAPI.Services.Domain.IMovimientosCtaCteDomainService _movimientos;
        private readonly SabioAPI.Services.Domain.IReportesSistemaService _reportesSistema;

        // Tope para el PDF adjunto: si el resumen lo supera, el envío de ese cliente falla y pide acotar el período.
        private const int MaxBytesAdjunto = 9 * 1024 * 1024;

        public AccionEstadoCuenta(ISabioDbContextFactory dbFactory, SabioAPI.Services.Domain.IMovimientosCtaCteDomainService movimientos, SabioAPI.Services.Domain.IReportesSistemaService reportesSistema)
        {
            _dbFactory = dbFactory;
            _movimientos = movimientos;
            _reportesSistema = reportesSistema;
        }

        public string Plantilla { get { return "ESTADOCTA"; } }

        /// El resumen sale sólo por destinatario: a cada uno le toca el suyo.
        public Task<AutomatizacionPlantillaDTO> CatalogoAsync(string alias, AutomatizacionUsuario usuario)
        {
            // The same permission decides both whether the template applies and the reason shown
            // when it does not.
            var per = usuario.Puede("AGEMASIVO");
            AutomatizacionPlantillaDTO p = new AutomatizacionPlantillaDTO();
            p.Codigo = this.Plantilla;
            p.Nombre = "Resumen de cuenta a cada cliente";
            p.Descripcion = "A cada cliente (o proveedor) le llega su saldo y sus movimientos del período, con el PDF de su cuenta corriente. Sólo a los que tienen un mail válido.";
            p.Icono = "wallet";
            p.Aplica = per;
            p.NoAplica = per ? null : "Hace falta el permiso «Agenda: envíos a cada cliente, proveedor, vendedor o usuario».";
            p.PorDestinatario = true;
            p.SoloPorDestinatario = true;
            return Task.FromResult(p);
        }

        public Task<AutomatizacionDescripcion> DescribirAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionUsuario usuario)
        {
            var nombre = string.IsNullOrWhiteSpace(config.Nombre) ? "Resumen de cuenta corriente" : config.Nombre.Trim();
            var audiencia = AutomatizacionReglas.NombreAudiencia(config.Audiencia, false);
            var que = config.SoloPendientes ? "A cada " + audiencia + ", sus comprobantes pendientes y su saldo, en PDF" : $"A cada {audiencia}, su saldo y sus movimientos de {CuboEnvioAgenda.NombrePeriodo(config)}, en PDF";
            // El resumen de cuenta sólo tiene sentido para cuentas concretas.
            var aviso = !AutomatizacionReglas.EsACuentas(config)
                ? "El resumen de cuenta sale a clientes o proveedores."
                : (usuario.Puede("AGEMASIVO") ? (string)null : usuario.Nombre + " no tiene el permiso «Agenda: envíos a cada cliente, proveedor, vendedor o usuario».");
            return Task.FromResult(new AutomatizacionDescripcion(nombre, que, null, aviso));
        }

        /// El envío trae la audiencia separada en personas, así que este camino no debería usarse — se conserva por si llamara alguno que no
        /// mira <see cref="IAutomatizacionPorDestinatario"/>. No arma un resumen de cuenta "de todos los clientes", que no tiene forma.
        public Task<AutomatizacionArmado> ArmarAsync(string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba, CancellationToken ct)
        {
            return Task.FromResult(AutomatizacionArmado.Falla("El resumen de cuenta sale a cada cliente o proveedor: elegilos en «A quién».", false));
        }

        /// El resumen de cuenta de UNO de los destinatarios: su saldo y sus movimientos, a partir de la cuenta corriente y del mismo listado
        /// que se imprime.
        public async Task<AutomatizacionArmado> ArmarParaAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionDestinatario destinatario, DateTime turno, bool prueba, CancellationToken ct)
        {
            // The period comes from the configuration and the scheduled turn. The same dates go
            // into the query, the subject, the body and the file name.
            var (desde, hasta) = CuboEnvioAgenda.Rango(config, turno);
            // Each recipient opens and disposes of its own context, so a failure here does not
            // touch the other recipients.
            using (var ctx = _dbFactory.CreateDbContext(alias))
            {
                // The lookup is read-only, by the recipient's id. A missing account ends this
                // recipient with a failure instead of throwing.
                var c = await ctx.Cuentas.AsNoTracking()
                    .Where(x => x.Numint == destinatario.Id)
                    .Select(x => new { x.Tipo, x.Moneda })
                    .FirstOrDefaultAsync(ct);
                if (c == null)
                {
                    return AutomatizacionArmado.Falla("La cuenta ya no existe.", false);
                }
                // If no account type matches, or the type is not a debtor type, the account is
                // queried with EsDeud false.
                bool esDeud = await ctx.Tipocuenta.AsNoTracking()
                    .AnyAsync(t => t.Numero == (int)c.Tipo && t.Esdeud == true, ct);

                // The filters are also passed to the print columns, so the PDF shows the same
                // query that was read. An account with a currency of zero or below is read in
                // currency 1.
                var filtros = new MovimientosCtaCteFiltrosDTO
                {
                    CtaCte = destinatario.Id,
                    EsDeud = esDeud,
                    DiasVence = 1,
                    FecDsd = desde,
                    FecHst = hasta,
                    Moneda = c.Moneda > 0 ? c.Moneda.Value : (short)1,
                    Reales = true,
                    SoloPendientes = config.SoloPendientes
                };

                MovimientosCtaCteResponseDTO cuenta = await _movimientos.ConsultarAsync(ctx, filtros, false, ct);
                if (!cuenta.Success)
                {
                    return AutomatizacionArmado.Falla("No se pudo leer la cuenta corriente: " + cuenta.Error, false);
                }

                // Sin comprobantes y sin saldo, mandarle al cliente un PDF vacío sólo es ruido en su bandeja. Se lo cuenta en dos renglones y listo.
                if (cuenta.Items.Count == 0 && Math.Abs(cuenta.Total) < 0.01m)
                {
                    // An account with no documents and a total under one cent, in either sign, is
                    // reported as having no news. It carries no attachment, but the subject and
                    // body are still built so the short notice can be sent.
                    return new AutomatizacionArmado
                    {
                        SinNovedades = true,
                        Asunto = Asunto(config, destinatario, desde, hasta, prueba),
                        Html = Cuerpo(config, destinatario, cuenta, desde, hasta, false, prueba)
                    };
                }

                byte[] pdf = System.Array.Empty<byte>();
                // A pending-only query can return no items and still have a balance. In that case
                // no PDF is made, the mail goes without attachments, and the body says there were
                // no movements.
                if (cuenta.Items.Count > 0)
                {
                    string nombreMoneda = await ctx.Monedas.AsNoTracking()
                        .Where(m => m.Numero == filtros.Moneda)
                        .Select(m => m.Nombre)
                        .FirstOrDefaultAsync(ct);

                    var columnas = MovimientosCtaCteService.ColumnasImpresion(filtros);
                    DataTable tabla = MovimientosCtaCteService.ArmarTablaImpresion(cuenta.Items, columnas);
                    // When the currency row is missing or its name is blank, the subtitle says
                    // "Pesos". The amounts use the es-AR currency format in any case.
                    string subtitulo = "(En " + (string.IsNullOrWhiteSpace(nombreMoneda) ? "Pesos" : nombreMoneda.Trim()) + ") Saldo anterior: " + cuenta.SaldoAnterior.ToString("C", Ar)
                        + "  " + "Desde " + desde.ToString("dd/MM/yyyy") + " hasta " + hasta.ToString("dd/MM/yyyy") + (config.SoloPendientes ? "  Sólo comprobantes pendientes" : string.Empty);

                    var opciones = new SabioAPI.Services.Domain.OpcionesReporteTabular
                    {
                        Titulo = "Resumen de cuenta de " + destinatario.Nombre,
                        Subtitulo = subtitulo,
                        FontSize = 7f
                    };

                    pdf = await _reportesSistema.TabularPdfAsync(alias, tabla, columnas, opciones);
                    // Only this recipient's build fails. The size is checked after the PDF is
                    // rendered, so rendering cost is spent even when the result is rejected.
                    if (pdf.Length > MaxBytesAdjunto)
                    {
                        // Worked example: a PDF of 10,485,760 bytes shows as "10.0 MB" against a
                        // maximum of 9 MB. The division by 1024d keeps the fraction, while the
                        // maximum uses integer division and always prints a whole number.
                        return AutomatizacionArmado.Falla($"El resumen pesa {pdf.Length / 1024d / 1024d:N1} MB y el máximo para mandar por mail es {MaxBytesAdjunto / 1024 / 1024} MB. Acotá el período.", false);
                    }
                }

                string archivo = $"Resumen de cuenta - {NombreArchivo(destinatario.Nombre)} {hasta:yyyy-MM-dd}.pdf";

                return new AutomatizacionArmado
                {
                    Asunto = Asunto(config, destinatario, desde, hasta, prueba),
                    Html = Cuerpo(config, destinatario, cuenta, desde, hasta, pdf.Length > 0, prueba),
                    Adjuntos = pdf.Length == 0 ? (System.Collections.Generic.IReadOnlyList<AgendaAdjunto>)System.Array.Empty<AgendaAdjunto>() : new[] { new AgendaAdjunto(archivo, pdf) }
                };
            }
        }

        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

        /// El asunto del mail: el escrito en la configuración o, si está en blanco, uno armado con el nombre y las fechas.
        private static string Asunto(AutomatizacionConfigDTO config, AutomatizacionDestinatario d, DateTime desde, DateTime hasta, bool prueba)
        {
            // Con el asunto en blanco, los pendientes van sólo con el hasta; el resumen, con el período completo.
            string asunto = string.IsNullOrWhiteSpace(config.Asunto)
                ? (config.SoloPendientes ? $"Comprobantes pendientes de {d.Nombre} al {hasta:dd/MM/yyyy}" : $"Resumen de cuenta de {d.Nombre} ({desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy})")
                : config.Asunto.Trim();
            if (prueba) asunto = "[Prueba] " + asunto;
            // The subject is cut to 150 characters after the test prefix is added, so the prefix
            // always survives. For example, a 160-character subject keeps only its first 150.
            return asunto.Length <= 150 ? asunto : asunto.Substring(0, 150);
        }

        /// El cuerpo: el mensaje, una tabla con los saldos y una nota sobre el PDF adjunto.
        private static string Cuerpo(AutomatizacionConfigDTO config, AutomatizacionDestinatario d, MovimientosCtaCteResponseDTO c, DateTime desde, DateTime hasta, bool conPdf, bool prueba)
        {
            // Formatted amounts go through the same escaping as the labels, because Fila appends
            // the value as given.
            string Monto(decimal v) => Escapar(v.ToString("C2", Ar));

            var sb = new StringBuilder("<div style='font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#1f2937;max-width:640px;line-height:1.5;'>");

            if (prueba)
            {
                sb.Append("<p style='padding:8px 10px;background:#fff7e0;border:1px solid #f0d58a;border-radius:6px;'>Esto es una <strong>prueba</strong> del envío.</p>");
            }

            // Si ya está escrito, manda lo escrito; si no, un mensaje que se entiende según qué esté pidiendo.
            if (!string.IsNullOrWhiteSpace(config.Mensaje))
            {
                // The text is escaped before line breaks turn into <br/>, so the tags added here
                // are not encoded. Both CRLF and LF line endings end up as a single break.
                sb.Append("<p style='margin:0 0 14px;'>").Append(Escapar(config.Mensaje).Replace("\r\n", "\n").Replace("\n", "<br/>")).Append("</p>");
            }
            else
            {
                sb.Append("<p style='margin:0 0 14px;'>")
                  .Append("Hola, ").Append(Escapar(d.Nombre)).Append(
                      config.SoloPendientes
                          ? ". Te enviamos los comprobantes que tenés pendientes en tu cuenta corriente.</p>"
                          : $". Te enviamos el resumen de tu cuenta corriente del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.</p>")
                  ;
            }

            sb.Append("<table style='border-collapse:collapse;min-width:320px;border:1px solid #e5e7eb;border-radius:8px;'>");
            if (!config.SoloPendientes)
            {
                // The opening balance is dated the day before the period starts. For example, a
                // period starting 01/03/2023 shows "Saldo al 28/02/2023".
                Fila(sb, "Saldo al " + desde.AddDays(-1).ToString("dd/MM/yyyy"), Monto(c.SaldoAnterior));
                Fila(sb, "Débitos del período", Monto(c.TotDebe));
                Fila(sb, "Créditos del período", Monto(c.TotHaber));
            }
            else
            {
                Fila(sb, "Comprobantes pendientes", c.Items.Count.ToString("N0", Ar));
            }
            Fila(sb, "Saldo al " + hasta.ToString("dd/MM/yyyy"), Monto(c.Total), fuerte: true);
            // The cheque rows appear only when the cheques in hand add up to at least one cent,
            // either positive or negative.
            if (Math.Abs(c.TotalCheques) >= 0.01m)
            {
                Fila(sb, "Cheques en cartera", Monto(c.TotalCheques));
                Fila(sb, "Saldo con los cheques", Monto(c.SaldoFinal), fuerte: true);
            }
            sb.Append("</table>");
            sb.Append("<p style='margin:14px 0 0;color:#6b7280;font-size:13px;'>").Append(conPdf ? "El detalle de los comprobantes va en el PDF adjunto." : "No hubo movimientos en el período.").Append("</p>");
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// A null value is encoded as an empty string, so callers never get null back.
        /// </summary>
        internal static string Escapar(string t) => System.Net.WebUtility.HtmlEncode(t ?? string.Empty);

        private static void Fila(StringBuilder sb, string concepto, string valor, bool fuerte = false)
        {
            sb.Append("<tr><td style='")
              .Append("padding:7px 12px;border-bottom:1px solid #e5e7eb;")
              .Append(fuerte ? "font-weight:700;" : "color:#4b5563;")
              .Append("'>").Append(Escapar(concepto)).Append("</td><td style='")
              .Append("padding:7px 12px;border-bottom:1px solid #e5e7eb;text-align:right;white-space:nowrap;font-variant-numeric:tabular-nums;")
              .Append(fuerte ? "font-weight:700;" : string.Empty)
              .Append("'>").Append(valor).Append("</td></tr>");
        }

        /// Del nombre sale el archivo del adjunto: que no tenga barras ni dos puntos que un cliente de mail no los trague.
        private static string NombreArchivo(string nombre)
        {
            // Each character that is not valid in a file name becomes a space, and then the ends
            // are trimmed. A null or blank name gives an empty piece, and the file name becomes
            // "Resumen de cuenta - " followed by the date.
            string limpio = new string((nombre ?? string.Empty).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray()).Trim();
            // The cleaned name is capped at 60 characters so the attachment name stays bounded.
            return limpio.Length <= 60 ? limpio : limpio.Substring(0, 60);
        }
    }
}
