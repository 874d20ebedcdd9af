using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Comprobantes;

namespace SabioAPI.Services.Comprobantes
{
	/// <summary>
	/// Servicios del mail de un comprobante: qué habría salido para preparar el
	/// modal del mail (asunto, cuerpo y nombre del PDF adjunto sugeridos), y el envío real
	/// cuando el usuario lo confirma.
	///
	/// El destinatario NO se sugiere desde el ofrecimiento (sin inventar dirección de
	/// correo): la vista previa trae la dirección de la cuenta si ya tiene una guardada.
	///
	/// En ambiente de pruebas el envío redirige el mail a la casilla de pruebas (helper
	/// FenriTecPruebasHelper), manteniendo el destinatario real en la leyenda.
	/// </summary>
	public sealed class ComprobanteMailVistaPreviaService(IHttpContextAccessor httpContextAccessor,
		IConfiguration configuration,
		ISabioDbContextFactory sabioDbContextFactory,
		ISistemaConfigService sistemaConfigService,
		SabioAPI.Services.Domain.IReportesConDbContextService reportesService,
		SabioAPI.Services.Agenda.Mail.IAgendaMailService agendaMail) : ServiceErrorBase, IComprobanteMailVistaPreviaService
	{
		/// <summary>Largo máximo del mail que se guarda en la cuenta.</summary>
		private const int LargoMailCuenta = 250;
		/// <summary>
		/// Value of the comprobante's Presup flag that marks it as a quote; such documents get "
		/// !!" appended to their short description.
		/// </summary>
		private const short Presupuesto = 1;

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task",
			Justification = "Handler del API (sincronizador de ASP.NET), no hay contexto que capturar. Mismo estilo que NotasDeCreditoQueryService.")]
		public async Task<ComprobanteMailBorradorDTO> BorradorAsync(ComprobanteMailOrigenDTO origen)
		{
			string? alias = ApiUseCaseAuthorization.GetAliasFromClaims(httpContextAccessor.HttpContext);
			if (string.IsNullOrEmpty(alias))
			{
				return Fallo<ComprobanteMailBorradorDTO>("No se pudo identificar la empresa.");
			}
			if (origen is null || origen.Id <= 0)
			{
				return Fallo<ComprobanteMailBorradorDTO>("Falta el comprobante.");
			}

			try
			{
				await using SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(alias);

				Comprobante? com = await LeerComprobanteAsync(db, origen);
				if (com is null)
				{
					return Fallo<ComprobanteMailBorradorDTO>("No encontramos el comprobante.");
				}

				var empresa = await NombreEmpresaAsync(db);

				string titulo = (com.DescriCorta + " " + com.NroMostrar).Trim();
				var cfg = await sistemaConfigService.GetParametrosAsync(alias);
				// A missing SMTPSERVER parameter leaves parSmtp null, and the sender helpers
				// receive it as is.
				cfg.TryGetValue("SMTPSERVER", out SabioDbContext.ParametrosModel? parSmtp);

				return new ComprobanteMailBorradorDTO
				{
					MailCuenta = com.MailCuenta,
					CuentaConMail = TieneMailValido(com.MailCuenta),
					NombreCuenta = com.NombreCuenta,
					Asunto = titulo,
					Html = CuerpoPorDefecto(titulo, empresa),
					NombreArchivo = NombreArchivo(titulo, origen.Id),
					Empresa = empresa,
					Remitentes =
					[
						new ComprobanteMailRemitenteDTO
						{
						// "empresa" is the id EnviarAsync compares against to choose the company
						// channel, so both must stay in step.
						Id = "empresa",
						Nombre = SabioAPI.Services.Mail.FenriTecRemitenteHelper.ResolverFromName(parSmtp),
						Direccion = SabioAPI.Services.Mail.FenriTecRemitenteHelper.ResolverReplyTo(parSmtp) ?? string.Empty,
							EsEmpresa = true
						},
						.. await CasillasDelUsuarioAsync(alias)
					],
					AgendaMail = FuncionesEmpresaHelper.Habilitada(configuration, "AgendaMail", alias),
					RedirigidoA = SabioAPI.Services.Afip.AfipAmbienteHelper.EsTesting(db)
						? SabioAPI.Services.Mail.FenriTecPruebasHelper.CasillaPruebas
						: null
				};
			}
			catch (Exception ex)
			{
				// origen cannot be null here, because the null case returned before the try.
				Comunes.MyLogger.logger.Error(ex, "ComprobanteMailVistaPreviaService.BorradorAsync {Id}", origen.Id);
				return Fallo<ComprobanteMailBorradorDTO>("No se pudo preparar el mail del comprobante. Intentá de nuevo.");
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task",
			Justification = "Handler del API (sincronizador de ASP.NET). ct lo maneja el host.")]
		public async Task<ComprobanteMailEnviadoDTO> EnviarAsync(ComprobanteMailEnviarDTO request, CancellationToken ct)
		{
			const int MaxDestinatarios = 100;
			const long TamañoAdjuntoMaximo = 20L * 1024 * 1024;
			const string TipoExcel = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

			string? alias = ApiUseCaseAuthorization.GetAliasFromClaims(httpContextAccessor.HttpContext);
			if (string.IsNullOrEmpty(alias))
			{
				return Fallo<ComprobanteMailEnviadoDTO>("No se pudo identificar la empresa.");
			}
			if (request is null || request.Id <= 0)
			{
				return Fallo<ComprobanteMailEnviadoDTO>("Falta el comprobante.");
			}

			var para = Limpiar(request.Para);
			var cc = Limpiar(request.Cc);
			var cco = Limpiar(request.Cco);
			if (para.Count == 0)
			{
				return Fallo<ComprobanteMailEnviadoDTO>("Falta a quién mandarlo: completá el Para.");
			}

			// Las direcciones van a un token de ruta de la Agenda ('-' es el separador):
			// una con '-' en el usuario, el '+' de una etiqueta o espacios no se puede mandar.
			var invalidas = para.Concat(cc).Concat(cco).Where(m => !QuataTia.DTOs.Agenda.MailReglas.DireccionValida(m)).ToList();
			if (invalidas.Count > 0)
			{
				return Fallo<ComprobanteMailEnviadoDTO>($"Revisá {(invalidas.Count == 1 ? "este correo" : "estos correos")}: {string.Join(", ", invalidas)}.");
			}
			// Tope único para todos los canales (antes la Agenda lo tenía aparte): se valida
			// acá una vez así el reenvío no puede pasar lo que el envío directo rechaza.
			if (para.Count + cc.Count + cco.Count > MaxDestinatarios)
			{
				return Fallo<ComprobanteMailEnviadoDTO>($"Son demasiados destinatarios: el máximo es {MaxDestinatarios}.");
			}

			try
			{
				await using SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(alias);

				Comprobante? com = await LeerComprobanteAsync(db, request);
				if (com is null)
				{
					return Fallo<ComprobanteMailEnviadoDTO>("No encontramos el comprobante.");
				}

				// El adjunto sigue a la presentación elegida, igual que el PDF
				// descargable: el Excel si se eligió, el mismo PDF de Imprimir en otro caso.
				var empresa = await NombreEmpresaAsync(db);
				string titulo = (com.DescriCorta + " " + com.NroMostrar).Trim();
				string asunto = string.IsNullOrWhiteSpace(request.Asunto) ? titulo : request.Asunto.Trim();
				string html = string.IsNullOrWhiteSpace(request.Html) ? CuerpoPorDefecto(titulo, empresa) : request.Html;
				short idTalonario = request.IdTalonario > 0 ? request.IdTalonario.Value : (short)0;
				// A null or non-positive IdTalonario is passed as 0 to the renderer.
				byte[]? archivo = request.AdjuntoExcel
					? await reportesService.ImprimirComprobanteExcelAsync(alias, request.Id, request.EsContable, idTalonario)
					: await reportesService.ImprimirComprobante(alias, request.Id, request.EsContable, idTalonario);
				// Null and zero-length results are both treated as a render failure, and nothing
				// is sent.
				if (archivo is null || archivo.Length == 0)
				{
					// Si no se pudo renderizar no se manda el mail solo con el texto: el
					// adjunto forma parte de lo aprobado en la vista previa.
					return Fallo<ComprobanteMailEnviadoDTO>("No se pudo armar el comprobante para adjuntarlo: revisá el diseño de impresión del talonario.");
				}
				// The limit is 20 MiB (20 × 1024 × 1024 = 20,971,520 bytes) of raw file. The
				// Agenda path sends it Base64-encoded, which is about a third larger.
				if (archivo.Length > TamañoAdjuntoMaximo)
				{
					return Fallo<ComprobanteMailEnviadoDTO>("El comprobante armado pesa más de lo que deja mandar el correo (20 MB).");
				}
				string nombreArchivo = NombreArchivo(titulo, request.Id) + (request.AdjuntoExcel ? ".xlsx" : ".pdf");
				string tipoArchivo = request.AdjuntoExcel
					? TipoExcel
					: "application/pdf";

				// Pruebas: lo que tiene ambiente pruebas y la Agenda también
				// tiene que cumplirlo, no solo el correo aparte de la empresa.
				bool esPruebas = SabioAPI.Services.Afip.AfipAmbienteHelper.EsTesting(db);
				var desdeLaVista = new List<string>(para);
				desdeLaVista.AddRange(cc);
				desdeLaVista.AddRange(cco);
				string destinoReal = string.Join(", ", desdeLaVista);
				// Resolver gets the joined real destination list so the test legend can still show
				// the original recipients. The same list is used in the success message.
				var (destino, asuntoADespachar, htmlADespachar) =
					SabioAPI.Services.Mail.FenriTecPruebasHelper.Resolver(esPruebas, destinoReal, asunto, html);
				// En pruebas todo termina en la casilla de pruebas (destino, cc y cco): lo
				// redirigido con CCO intacto mandaba copias a las casillas originales.
				var para2 = esPruebas ? [destino] : para;
				var cc2 = esPruebas ? new List<string>() : cc;
				var cco2 = esPruebas ? new List<string>() : cco;

				// Only the literal "empresa" id, compared case-insensitively, selects the company
				// mailbox. Any other value is taken as an Agenda mailbox id.
				string? error = string.Equals(request.Remitente, "empresa", StringComparison.OrdinalIgnoreCase)
					? await EnviarComoEmpresaAsync(alias, para2, cc2, cco2, asuntoADespachar, htmlADespachar, archivo, nombreArchivo)
					: await EnviarDesdeLaAgendaAsync(alias, request.Remitente, para2, cc2, cco2, asuntoADespachar, htmlADespachar, archivo, nombreArchivo, tipoArchivo, ct);
				if (error is not null)
				{
					return Fallo<ComprobanteMailEnviadoDTO>(error);
				}

				// El mail queda guardado en la cuenta para la próxima (como el CUIT del
				// cliente): solo si todavía no tiene uno y el envío salió bien.
				if (request.GuardarMailEnCuenta && !TieneMailValido(com.MailCuenta) && com.CuentaId > 0)
				{
					// Only the first Para address is stored, and only after a successful send. Cc
					// and Cco never get saved to the account.
					await GuardarMailEnCuentaAsync(db, com.CuentaId, para[0]);
				}

				return new ComprobanteMailEnviadoDTO
				{
					Mensaje = esPruebas
						? $"Ambiente de pruebas: el mail salió a {destino} en vez de a {destinoReal}."
						: "Mail enviado a " + string.Join(", ", para) + "."
				};
			}
			catch (Exception ex)
			{
				Comunes.MyLogger.logger.Error(ex, "ComprobanteMailVistaPreviaService.EnviarAsync {Id}", request.Id);
				return Fallo<ComprobanteMailEnviadoDTO>("No se pudo mandar el mail. Revisá la configuración de correo e intentá de nuevo.");
			}
		}

		/// <summary>
		/// El comprobante (encabezado) y los datos de la cuenta. Mismo criterio que
		/// las impresiones/PDF y la caja de adjuntos: se lee la tabla según el
		/// indicador EsContable, no el discriminador.
		/// </summary>
		private static async Task<Comprobante?> LeerComprobanteAsync(SabioDbContext.SabioDbContext db, ComprobanteMailOrigenDTO origen)
		{
			string compro;
			string nrocom;
			int cuentaId;
			string? titula = null;
			if (origen.EsContable)
			{
				var c = await db.Movcontables.AsNoTracking()
					.Where(m => m.Asient == origen.Id)
					.Select(m => new { m.Compro, m.Nrocom, m.Ctacte, m.Numtit, m.Titula })
					.FirstOrDefaultAsync();
				if (c is null)
				{
					return null;
				}
				compro = c.Compro ?? string.Empty;
				nrocom = c.Nrocom ?? string.Empty;
				// Numtit takes precedence over Ctacte when it is non-zero, so the account read for
				// name and mail can differ from the current account of the entry.
				cuentaId = c.Numtit != 0 ? c.Numtit : c.Ctacte;
				// Si trae titula, reemplaza al nombre de la cuenta: mismo criterio que el PDF.
				titula = c.Titula;
			}
			else
			{
				var mc = await db.Movnocontables.AsNoTracking()
					.Where(m => m.Numint == origen.Id)
					.Select(m => new { m.Compro, m.Nrocom, m.Ctacte })
					.FirstOrDefaultAsync();
				if (mc is null)
				{
					return null;
				}
				compro = mc.Compro ?? string.Empty;
				nrocom = mc.Nrocom ?? string.Empty;
				cuentaId = mc.Ctacte;
			}

			compro = compro.Trim();
			nrocom = nrocom.Trim();
			var com = await db.Comprobantes.AsNoTracking()
				.Where(c => c.Codigo == compro)
				.Select(c => new { c.Label, c.Descri, c.Presup })
				.FirstOrDefaultAsync();
			// com may be null when the code has no row, so every access stays null-conditional.
			string descri = (!string.IsNullOrWhiteSpace(com?.Label) ? com!.Label : com?.Descri)?.Trim() ?? string.Empty;
			// Builds code, dash and description, e.g. "FA-Factura". Label wins over Descri when it
			// is not blank. If no Comprobantes row matches, the description is empty and the text
			// ends in "-".
			string descriCorta = compro + "-" + descri + (com?.Presup == Presupuesto ? " !!" : string.Empty);
			var cu = cuentaId > 0
				? await db.Cuentas.AsNoTracking().Where(c => c.Numint == cuentaId).Select(c => new { c.Nombre, c.Mail }).FirstOrDefaultAsync()
				: null;
			// A titula that is not blank replaces the account name, matching the PDF. The account
			// mail is read from the account even when titula is used.
			return new Comprobante(cuentaId,
				(!string.IsNullOrWhiteSpace(titula) ? titula : cu?.Nombre)?.Trim() ?? string.Empty,
				cu?.Mail?.Trim() ?? string.Empty,
				descriCorta,
				NroMostrar(nrocom));
		}

		/// <summary>
		/// NROMOSTRAR (mismo criterio que el PDF y la caja de adjuntos): 4 del punto de
		/// venta + 8 del número y, si hay un carácter más, la letra adelante. Si no se
		/// puede leer así, queda tal cual.
		/// </summary>
		private static string NroMostrar(string nrocom)
		{
			// Needs at least 12 characters with the first 4 and the next 8 numeric. For example
			// "000300001234B" becomes "B-0003-00001234". With exactly 12 characters the letter is
			// empty and the result starts with "-".
			if (nrocom.Length >= 12
				&& int.TryParse(nrocom.Substring(0, 4), out int pto)
				&& int.TryParse(nrocom.Substring(4, 8), out int nro))
			{
				string letra = nrocom.Length >= 13 ? nrocom.Substring(12, 1) : string.Empty;
				return $"{letra}-{pto:0000}-{nro:00000000}";
			}
			return nrocom;
		}

		private static async Task<string> NombreEmpresaAsync(SabioDbContext.SabioDbContext db)
		{
			// The company name is always read from the Empresas row with Numero 1. If that row is
			// missing, the name is empty and is left out of the body.
			string? nombre = await db.Empresas.AsNoTracking()
				.Where(e => e.Numero == 1)
				.Select(e => e.Nombre)
				.FirstOrDefaultAsync();
			return nombre?.Trim() ?? string.Empty;
		}

		/// <summary>
		/// Cuerpo de referencia (HTML): sustituye a Sabio_SendCorreoMailPredeterminado
		/// de VFP (textos con la jerga de "facturas"). El comprobante va adjunto, así
		/// que la jerga del cuerpo no corresponde.
		/// </summary>
		private static string CuerpoPorDefecto(string titulo, string empresa)
		{
			var lineas = new List<string>
			{
				"Se adjunta " + titulo
			};
			if (!string.IsNullOrWhiteSpace(empresa))
			{
				lineas.Add(empresa);
			}
			lineas.Add("Enviado desde MelvaZa ERP");
			// Each line is HTML-encoded, so names containing '<' or '&' cannot break the markup of
			// the default body.
			return string.Concat(lineas.Select(p => "<p>" + WebUtility.HtmlEncode(p) + "</p>"));
		}

		/// <summary>
		/// El título del comprobante pasado a nombre de archivo, quitando solo los
		/// caracteres prohibidos por el sistema de archivos (el guion entre letra y
		/// número queda). Si quedara vacío, un nombre por el id.
		/// </summary>
		private static string NombreArchivo(string titulo, int id)
		{
			// The explicit list adds the Windows-forbidden characters that the Linux set lacks, so
			// the name is portable whatever OS the API runs on.
			var invalidos = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
			// Forbidden characters become '-'. Leading and trailing spaces, dots and dashes are
			// trimmed, so a title of only such characters falls back to the id name.
			var limpio = new string(titulo.Select(c => invalidos.Contains(c) ? '-' : c).ToArray()).Trim(' ', '.', '-');
			return string.IsNullOrWhiteSpace(limpio) ? $"Comprobante {id}" : limpio;
		}

		/// <summary>
		/// ¿El mail de la cuenta sirve para mandar? Puede traer varios separados por ';'
		/// o ',': alcanza con uno válido para tenerlo por bueno y no volver a preguntarlo
		/// en cada comprobante.
		/// </summary>
		private static bool TieneMailValido(string? mail)
			=> (mail ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Any(QuataTia.DTOs.Agenda.MailReglas.DireccionValida);

		/// <summary>
		/// Trims each entry, drops blanks and nulls, and removes duplicates ignoring case. The
		/// order of first appearance is kept, so the first Para is the one saved to the account.
		/// </summary>
		private static List<string> Limpiar(IEnumerable<string>? direcciones)
			=> (direcciones ?? []).Select(d => (d ?? string.Empty).Trim()).Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

		/// <summary>
		/// Las cuentas de mail del usuario que están conectadas a la Agenda, como
		/// remitentes ofrecibles (id = buzón de la Agenda). Si la Agenda o el sync no
		/// están disponibles, queda la lista sin las cuentas -solo correo de la empresa-
		/// (criterio del proyecto: no se trata como error lo que solo afecta el agregado).
		/// </summary>
		private async Task<List<ComprobanteMailRemitenteDTO>> CasillasDelUsuarioAsync(string alias)
		{
			if (!FuncionesEmpresaHelper.Habilitada(configuration, "AgendaMail", alias))
			{
				return [];
			}
			try
			{
				var cuentas = await agendaMail.CuentasAsync();
				if (cuentas is null || !cuentas.Success) return [];
				return cuentas.Cuentas
					.Where(c => c.Conectada)
					.SelectMany(c => c.Buzones.Select(b => new ComprobanteMailRemitenteDTO
					{
						Id = b.Id,
						Nombre = string.IsNullOrWhiteSpace(b.Nombre) ? b.Direccion : b.Nombre,
						Direccion = b.Direccion,
						Proveedor = c.Proveedor
					}))
					.ToList();
			}
			catch (Exception ex)
			{
				Comunes.MyLogger.logger.Warning(ex, "ComprobanteMailVistaPreviaService: no se pudieron leer las cuentas de la Agenda");
				return [];
			}
		}

		/// <summary>
		/// Envía con el mail de la empresa (SendFenriTec de FuncionesComunes, el mismo
		/// de los demás mails; estático y con parámetros: sin singletons ni estado de
		/// petición, seguro en el pool del API). En vez del path del archivo se pasa el
		/// stream de los bytes. Devuelve el texto del error para el usuario, null si salió.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task",
			Justification = "Handler del API (sincronizador de ASP.NET), no hay contexto que capturar.")]
		private async Task<string?> EnviarComoEmpresaAsync(string alias, List<string> para, List<string> cc, List<string> cco,
			string asunto, string html, byte[] archivo, string nombreArchivo)
		{
			var cfg = await sistemaConfigService.GetParametrosAsync(alias);
			cfg.TryGetValue("SMTPSERVER", out SabioDbContext.ParametrosModel? parSmtp);
			string? replyTo = SabioAPI.Services.Mail.FenriTecRemitenteHelper.ResolverReplyTo(parSmtp);
			// Without a reply-to address the company channel refuses to send instead of sending
			// with no sender.
			if (string.IsNullOrWhiteSpace(replyTo))
			{
				return "Configurá la dirección de respuesta del correo de la empresa (parámetro SMTPSERVER) o mandalo desde tu cuenta.";
			}
			var ph = new SabioAPI.Services.Mail.FenriTecParametrosHelper(replyTo, SabioAPI.Services.Mail.FenriTecRemitenteHelper.ResolverFromName(parSmtp));
			// The stream wraps the rendered bytes and is disposed only after the synchronous send
			// has finished.
			using var stream = new MemoryStream(archivo);
			// El envío de la empresa es síncrono: se corre en el pool para no bloquear
			// el handler mientras espera al servidor de correo.
			string resultado = await Task.Run(() => Comunes.FuncionesComunes.SendFenriTec(ph,
				string.Join(";", para), string.Join(";", cc), string.Join(";", cco), asunto, html, string.Empty, stream, nombreArchivo, true)).ConfigureAwait(false);
			// SendFenriTec reports success with the text "OK". Any other text is its error, and a
			// leading '-' is stripped before it is shown.
			if (string.Equals(resultado, "OK", StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			string motivo = string.IsNullOrWhiteSpace(resultado) ? "el servidor de correo no respondió" : resultado.TrimStart('-');
			Comunes.MyLogger.logger.Warning("Mail del comprobante por Sabio Mail a {Para} no salió: {Motivo}", string.Join(";", para), motivo);
			return "No se pudo mandar el mail: " + motivo + ".";
		}

		private async Task<string?> EnviarDesdeLaAgendaAsync(string alias, string buzon, List<string> para, List<string> cc, List<string> cco,
			string asunto, string html, byte[] archivo, string nombreArchivo, string tipoArchivo, CancellationToken ct)
		{
			// Checked again at send time because the request can name an Agenda mailbox even when
			// the feature is disabled for this company.
			if (!FuncionesEmpresaHelper.Habilitada(configuration, "AgendaMail", alias))
			{
				return "El mail de la Agenda no está habilitado en esta empresa: mandalo con el correo de la empresa.";
			}
			var r = await agendaMail.EnviarAsync(new QuataTia.DTOs.Agenda.MailEnviarRequestDTO
			{
				Buzon = buzon,
				Modo = QuataTia.DTOs.Agenda.MailModo.Nuevo,
				Para = para.Select(d => new QuataTia.DTOs.Agenda.MailDireccionDTO { Direccion = d }).ToList(),
				Cc = cc.Select(d => new QuataTia.DTOs.Agenda.MailDireccionDTO { Direccion = d }).ToList(),
				Cco = cco.Select(d => new QuataTia.DTOs.Agenda.MailDireccionDTO { Direccion = d }).ToList(),
				Asunto = asunto,
				Html = html,
				Adjuntos = [new QuataTia.DTOs.Agenda.MailAdjuntoNuevoDTO
				{
					Nombre = nombreArchivo,
					// application/pdf o el MIME de xlsx según la presentación elegida
					// (con el tipo genérico el correo no ofrece abrirlo).
					Tipo = tipoArchivo,
					Base64 = Convert.ToBase64String(archivo)
				}]
			}, ct);
			if (r is not null && r.Success)
			{
				return null;
			}
			string? detalle = r?.Error?.Detail;
			// Uses the Agenda's own error detail when it has one, otherwise a generic message that
			// suggests the company channel.
			return detalle is { Length: > 0 } ? detalle : "No se pudo mandar el mail desde tu cuenta. Probá de nuevo o mandalo con el correo de la empresa.";
		}

		/// <summary>
		/// Guarda el mail en la cuenta, recortado al largo del campo.
		/// </summary>
		private static async Task GuardarMailEnCuentaAsync(SabioDbContext.SabioDbContext db, int cuentaId, string mail)
		{
			// Tracked (no AsNoTracking) so that SaveChangesAsync writes the change. A missing
			// account is ignored silently.
			var cuenta = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == cuentaId);
			if (cuenta is null)
			{
				return;
			}
			// Cut to LargoMailCuenta (250) characters so it fits the account field.
			cuenta.Mail = mail.Length > LargoMailCuenta ? mail[..LargoMailCuenta] : mail;
			await db.SaveChangesAsync();
		}

		private T Fallo<T>(string mensaje) where T : QuataTia.DTOs.DTOModels.ResponseModelDTO, new()
		{
			return new T
			{
				Success = false,
				Error = CreateParameterError(mensaje)
			};
		}

		private sealed record Comprobante(int CuentaId, string NombreCuenta, string MailCuenta, string DescriCorta, string NroMostrar);
	}
}
