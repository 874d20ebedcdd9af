using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Agenda;

/// <summary>Un archivo adjunto al mail: <c>Contenido</c> son los bytes.</summary>
public sealed record AgendaAdjunto(string Nombre, byte[] Contenido, string Tipo = null);

/// <summary>Cómo quedó mandar un mail pedido por la agenda: el error, si lo hubo, y si salió
/// desde la cuenta del usuario.</summary>
public sealed record AgendaEnvio(string Error, bool DesdeSuCuenta);

/// <summary>El correo de los avisos: desde la cuenta de la empresa o desde la del usuario.</summary>
public interface IAgendaMailer
{
	/// <summary>El aviso de que falta el correo de la empresa, o nulo si está cargado.</summary>
	Task<string> AvisoConfiguracionAsync(string alias);

	/// <summary>Manda un mail desde la cuenta de la empresa con adjuntos; nulo si salió, si no el motivo.</summary>
	Task<string> EnviarComoEmpresaAsync(string alias, string para, string responderA, string asunto, string html,
		IReadOnlyList<AgendaAdjunto> adjuntos, CancellationToken ct);

	/// <summary>Manda un mail desde la cuenta del usuario (o la de la empresa si no tiene).</summary>
	Task<AgendaEnvio> EnviarDeAsync(string alias, int usuario, IReadOnlyList<string> para, string responderA, string asunto, string html,
		IReadOnlyList<AgendaAdjunto> adjuntos, CancellationToken ct);
}

/// <summary>
/// El aviso de recordatorios por mail, con la cuenta de correo de la empresa o la cuenta
/// de Microsoft del usuario.
/// </summary>
public sealed class SabioAgendaMailer : IAgendaMailer
{
	private ISistemaConfigService sistemaConfigService;

	private ISabioDbContextFactory dbFactory;

	private SabioAPI.Services.Agenda.Mail.IAgendaMailService agendaMailService;

	private Microsoft.Extensions.Configuration.IConfiguration configuration;

	public SabioAgendaMailer(
		ISistemaConfigService sistemaConfigService,
		ISabioDbContextFactory dbFactory,
		SabioAPI.Services.Agenda.Mail.IAgendaMailService mail,
		Microsoft.Extensions.Configuration.IConfiguration configuration)
	{
		this.sistemaConfigService = sistemaConfigService;
		this.dbFactory = dbFactory;
		this.agendaMailService = mail;
		this.configuration = configuration;
	}

	/// <summary>El aviso de que falta el correo de la empresa en <c>SMTPSERVER</c>, o nulo si
	/// está cargado.</summary>
	public async System.Threading.Tasks.Task<string> AvisoConfiguracionAsync(string alias)
	{
		System.Collections.Generic.Dictionary<string, global::SabioDbContext.ParametrosModel> parametros = await sistemaConfigService.GetParametrosAsync(alias);
		parametros.TryGetValue("SMTPSERVER", out global::SabioDbContext.ParametrosModel smtp);
		return SabioAPI.Services.Mail.FenriTecRemitenteHelper.ResolverReplyTo(smtp) == null
			? "Falta el correo de la empresa en Sabio Mail: cargalo en Parámetros → SMTPSERVER, Memo 2. Hasta entonces no sale ningún mail (los avisos de recordatorios llegan sólo al celular)."
			: null;
	}

	/// <summary>Manda un mail desde la cuenta de la empresa, sin adjuntos.</summary>
	public async System.Threading.Tasks.Task<string> EnviarAsync(string alias, string para, string responderA, string asunto, string html,
		System.Threading.CancellationToken ct)
	{
		string destino = para;
		string destinoResponderA = responderA;
		string destinoAsunto = asunto;
		string destinoHtml = html;
		System.Collections.Generic.IReadOnlyList<SabioAPI.Services.Agenda.AgendaAdjunto> adjuntosVacios = System.Array.Empty<SabioAPI.Services.Agenda.AgendaAdjunto>();
		bool esPruebas = await EsPruebasAsync(alias);
		string solucion = await MandarAsync(alias, destino, destinoResponderA, destinoAsunto, destinoHtml, adjuntosVacios, esPruebas, ct);
		return solucion;
	}

	/// <summary>Igual que <see cref="EnviarAsync"/>, con los archivos adjuntos en el mismo mail.</summary>
	public async System.Threading.Tasks.Task<string> EnviarConAdjuntosAsync(string alias, string para, string responderA, string asunto, string html, System.Collections.Generic.IReadOnlyList<SabioAPI.Services.Agenda.AgendaAdjunto> adjuntos, System.Threading.CancellationToken ct)
	{
		string destino = para;
		string destinoResponderA = responderA;
		string destinoAsunto = asunto;
		string destinoHtml = html;
		System.Collections.Generic.IReadOnlyList<SabioAPI.Services.Agenda.AgendaAdjunto> destinoAdjuntos = adjuntos;
		bool esPruebas = await EsPruebasAsync(alias);
		string solucion = await MandarAsync(alias, destino, destinoResponderA, destinoAsunto, destinoHtml, destinoAdjuntos, esPruebas, ct);
		return solucion;
	}

	/// <summary>Igual que <see cref="EnviarConAdjuntosAsync"/>, firmado sólo con el nombre de la
	/// empresa.</summary>
	public async System.Threading.Tasks.Task<string> EnviarComoEmpresaAsync(string alias, string para, string responderA,
		string asunto, string html, System.Collections.Generic.IReadOnlyList<SabioAPI.Services.Agenda.AgendaAdjunto> adjuntos, System.Threading.CancellationToken ct)
	{
		string destino = para;
		string destinoResponderA = responderA;
		string destinoAsunto = asunto;
		string destinoHtml = html;
		System.Collections.Generic.IReadOnlyList<SabioAPI.Services.Agenda.AgendaAdjunto> destinoAdjuntos = adjuntos;
		bool esPruebas = await EsPruebasAsync(alias);
		string solucion = await MandarAsync(alias, destino, destinoResponderA, destinoAsunto, destinoHtml, destinoAdjuntos, esPruebas, ct, true);
		return solucion;
	}

	/// <summary>Manda el mail desde la cuenta de Microsoft del usuario si la función está
	/// habilitada para la empresa. Si no salió por ahí, sale por el correo de la empresa; si no se
	/// sabe si salió, no se reenvía para que no llegue dos veces.</summary>
	public async System.Threading.Tasks.Task<SabioAPI.Services.Agenda.AgendaEnvio> EnviarDeAsync(
		string alias, int usuario, System.Collections.Generic.IReadOnlyList<string> para, string responderA, string asunto, string html,
		System.Collections.Generic.IReadOnlyList<SabioAPI.Services.Agenda.AgendaAdjunto> adjuntos, System.Threading.CancellationToken ct)
	{
		string destino = string.Join(", ", System.Linq.Enumerable
			.Where<string>(System.Linq.Enumerable.Select<string, string>(para, (string p) => p.Trim()), (string p) => p.Length > 0));
		// The test flag is read once and used on both paths, so the user-account send and the
		// company fallback apply the same test cut.
		bool esPruebas = await EsPruebasAsync(alias);
		if (FuncionesEmpresaHelper.Habilitada(configuration, "AgendaMail", alias))
		{
			// The test redirect is applied before the split, so in test mode the user's account
			// sends to the resolved test destination instead of the real recipients.
			System.ValueTuple<string, string, string> prueba = SabioAPI.Services.Mail.FenriTecPruebasHelper.Resolver(esPruebas, destino, asunto, html, null, true);
			string enPrueba = prueba.Item1;
			string asuntoEnPrueba = prueba.Item2;
			string htmlEnPrueba = prueba.Item3;
			string[] correos = enPrueba.Split(',', System.StringSplitOptions.TrimEntries
				| System.StringSplitOptions.RemoveEmptyEntries);
			// Attachments go to the account service as Base64. A missing Tipo falls back to
			// application/octet-stream.
			System.Collections.Generic.List<QuataTia.DTOs.Agenda.MailAdjuntoNuevoDTO> adjuntosConCuenta = System.Linq.Enumerable.ToList<QuataTia.DTOs.Agenda.MailAdjuntoNuevoDTO>(System.Linq.Enumerable.Select<SabioAPI.Services.Agenda.AgendaAdjunto, QuataTia.DTOs.Agenda.MailAdjuntoNuevoDTO>(adjuntos, (SabioAPI.Services.Agenda.AgendaAdjunto a) =>
				new QuataTia.DTOs.Agenda.MailAdjuntoNuevoDTO
				{
					Nombre = a.Nombre,
					Tipo = a.Tipo ?? "application/octet-stream",
					Base64 = global::System.Convert.ToBase64String(a.Contenido),
				}));
			SabioAPI.Services.Agenda.Mail.AgendaEnvioCuenta porCuenta = await agendaMailService
				.EnviarComoUsuarioAsync(alias, usuario, correos, asuntoEnPrueba, htmlEnPrueba, adjuntosConCuenta, ct);
			// Only Salio and Incierto return here. Any other result falls through to the company
			// mail below, which is the fallback described in the summary.
			switch (porCuenta)
			{
				case SabioAPI.Services.Agenda.Mail.AgendaEnvioCuenta.Salio:
					SabioAPI.Services.Agenda.AgendaEnvio desdeCuenta = new SabioAPI.Services.Agenda.AgendaEnvio(null, true);
					return desdeCuenta;
				// When the outcome is uncertain, resending could deliver the mail twice. So the
				// error is returned without trying the company account, and DesdeSuCuenta stays
				// false.
				case SabioAPI.Services.Agenda.Mail.AgendaEnvioCuenta.Incierto:
					Comunes.MyLogger.logger.Warning("Agenda · no se sabe si salió un mail "
						+ "de la cuenta de Microsoft del usuario {Usuario} (empresa {Alias}): no se "
						+ "reenvía por el correo de la empresa", usuario, alias);
					SabioAPI.Services.Agenda.AgendaEnvio incierto = new SabioAPI.Services.Agenda.AgendaEnvio("no se sabe si salió de la cuenta de Microsoft (se "
						+ "cortó mientras se mandaba); no se reenvió para que no llegue dos veces", false);
					return incierto;
			}
		}
		// This is reached when AgendaMail is off for the company or the user-account send did not
		// go out. On this path responderA is passed through, while the user-account call above
		// does not receive it.
		string porSistemaConfig = await MandarAsync(alias, destino, responderA, asunto, html, adjuntos, esPruebas, ct);
		SabioAPI.Services.Agenda.AgendaEnvio porSistemaMailResumido = new SabioAPI.Services.Agenda.AgendaEnvio(porSistemaConfig, false);
		return porSistemaMailResumido;
	}

	/// <summary>Si la empresa está en el ambiente de pruebas.</summary>
	private async System.Threading.Tasks.Task<bool> EsPruebasAsync(string alias)
	{
		// A fresh context per call, disposed on exit. Every send opens one only to read the
		// environment flag.
		await using (global::SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias))
		{
			bool resultado = SabioAPI.Services.Afip.AfipAmbienteHelper.EsTesting(db);
			return resultado;
		}
	}

	/// <summary>Lo compartido por cada vía: el Reply-To y el nombre del remitente de la empresa,
	/// el corte de pruebas y el envío. Devuelve nulo si salió, o el motivo si no.</summary>
	private async System.Threading.Tasks.Task<string> MandarAsync(string alias, string para, string responderA, string asunto,
		string html, System.Collections.Generic.IReadOnlyList<SabioAPI.Services.Agenda.AgendaAdjunto> adjuntos, bool esPruebas,
		System.Threading.CancellationToken ct, bool comoEmpresa = false)
	{
		System.Collections.Generic.Dictionary<string, global::SabioDbContext.ParametrosModel> parametros = await sistemaConfigService.GetParametrosAsync(alias);
		parametros.TryGetValue("SMTPSERVER", out global::SabioDbContext.ParametrosModel smtp);
		string responder = SabioAPI.Services.Mail.FenriTecRemitenteHelper.ResolverReplyTo(smtp);
		// With no Reply-To in SMTPSERVER nothing is sent, and the configuration notice is returned
		// as the failure reason.
		if (responder == null)
		{
			string faltaciaReplyToHtml = await AvisoConfiguracionAsync(alias);
			return faltaciaReplyToHtml;
		}
		string nombre = SabioAPI.Services.Mail.FenriTecRemitenteHelper.ResolverFromName(smtp);
		// A non-blank responderA, trimmed, wins over the company Reply-To. The sender name gets "
		// · Agenda" appended unless comoEmpresa is set.
		SabioAPI.Services.Mail.FenriTecParametrosHelper ph = new SabioAPI.Services.Mail.FenriTecParametrosHelper(
			string.IsNullOrWhiteSpace(responderA) ? responder
			: responderA.Trim(),
			comoEmpresa ? nombre : nombre + " · Agenda");

		(string destino, string asuntoFinal, string cuerpoFinal) = SabioAPI.Services.Mail.FenriTecPruebasHelper.Resolver(
			esPruebas, para, asunto, html, null, true);
		// This is the last cancellation check before the send. Once Task.Run has started the send,
		// the token no longer stops it.
		ct.ThrowIfCancellationRequested();

		System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, byte[]>> archivos =
			System.Linq.Enumerable.ToList<global::System.Collections.Generic.KeyValuePair<string, byte[]>>(
				System.Linq.Enumerable.Select<SabioAPI.Services.Agenda.AgendaAdjunto, global::System.Collections.Generic.KeyValuePair<string, byte[]>>(
					adjuntos, (SabioAPI.Services.Agenda.AgendaAdjunto a) => new global::System.Collections.Generic.KeyValuePair<string, byte[]>(a.Nombre, a.Contenido)));
		// SendFenriTec is synchronous, so it runs on the thread pool to avoid blocking the
		// caller. The two empty strings are passed as they stand.
		string enviado = await global::System.Threading.Tasks.Task.Run(
			() => global::Comunes.FuncionesComunes.SendFenriTec(
				ph,
				destino,
				"",
				"",
				asuntoFinal,
				cuerpoFinal,
				archivos,
				true),
			ct).ConfigureAwait(continueOnCapturedContext: false);
		// Only the exact text "OK" counts as sent, and null means success to callers. Anything
		// else becomes a reason text.
		if (enviado == "OK")
		{
			return null;
		}
		// A blank reply is reported as no response from the server. Otherwise leading dashes and
		// surrounding spaces are stripped.
		string motivo = string.IsNullOrWhiteSpace(enviado)
			? "el servidor de mails no respondió"
			: enviado.TrimStart('-').Trim();
		string resumen;
		// The prefix is matched case-insensitively and removed. For example, "-Error al enviar
		// mail: timeout" becomes "timeout".
		if (motivo.StartsWith("Error al enviar mail:", global::System.StringComparison.OrdinalIgnoreCase))
		{
			string adentro = motivo;
			int prefijo = "Error al enviar mail:".Length;
			resumen = adentro.Substring(prefijo, adentro.Length - prefijo).Trim();
		}
		else
		{
			resumen = motivo;
		}
		return resumen;
	}
}
