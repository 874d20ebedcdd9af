using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
	/// <summary>
	/// El anuncio por el que llegó cada persona. El clic se anota cuando el mensaje
	/// entrante nace del anuncio y, si el id del clic llega después, se completa en el
	/// último pendiente de la conversación dentro de la ventana de atribución de Meta
	/// (7 días), con <see cref="CompletarClicAsync"/>.
	/// </summary>
	public sealed class CrmAnuncios : ICrmAnuncios
	{
		private static readonly string[] Redes =
			new[] { "whatsapp", "instagram", "facebook", "telegram", "tiktok" };

		private readonly ISabioDbContextFactory _dbFactory;
		private readonly IPkSequenceService _pk;
		private readonly ICRMTicketsService _tickets;
		private readonly ICrmEmbudoService _embudo;
		private readonly ICrmMetaConversiones _meta;

		public CrmAnuncios(
			ISabioDbContextFactory dbFactory,
			IPkSequenceService pk,
			ICRMTicketsService tickets,
			ICrmEmbudoService embudo,
			ICrmMetaConversiones meta)
		{
			_dbFactory = dbFactory;
			_pk = pk;
			_tickets = tickets;
			_embudo = embudo;
			_meta = meta;
		}

		/// <summary>
		/// Anota el clic del anuncio del que nace un mensaje entrante de una red de Meta,
		/// una sola vez por mensaje.
		/// </summary>
		public async Task RegistrarClicAsync(
			string alias, ZernioWebhookEventoDTO evento, ChatBandejaDTO chat, CancellationToken ct = default)
		{
			ZernioWebhookMensajeDTO? mensaje = evento.Message;

			if (mensaje == null || !mensaje.EsEntrante)
				return;

			// The message platform is preferred, then the account platform, then the chat's. When
			// all three are null, CanalDeMeta treats the message as WhatsApp.
			string? canal = CanalDeMeta(mensaje.Platform ?? evento.Account?.Platform ?? chat.Plataforma);

			if (canal == null)
				return;

			WhatsApp.ClicAnuncioLeido? leido = WhatsApp.CrmClicAnuncioLector.Leer(evento, mensaje);

			if (leido == null)
				return; //un mensaje en texto puro no es el clic de un anuncio

			// Failures are logged and not rethrown, so a storage error never breaks handling of
			// the incoming message.
			try
			{
				string? mensajeId = Recortar(mensaje.Id ?? mensaje.PlatformMessageId, 120);
				await using var db = _dbFactory.CreateDbContext(alias);

				// Repeats are detected only by message id. When the message has no id, every
				// delivery is stored.
				if (mensajeId != null && await db.Crm_Clics_Anuncios.AnyAsync(c => c.Mensaje == mensajeId, ct))
					return; //ya estaba anotado: llegó dos veces

				// The ticket is attached only when the chat has a positive ticket number, a
				// positive account and the ticket is still open. Otherwise the click is stored
				// without a ticket.
				int? ticket = chat.TicketNumero is > 0 && chat.CuentaNumint > 0
					&& await _tickets.TieneTicketAbiertoAsync(alias, chat.TicketNumero.Value)
						? chat.TicketNumero.Value
						: null;
				string? conversacion = IdEnLaRed(chat.ChatId, chat.Telefono);

				var fila = new Crm_Clics_AnunciosModel
				{
					Fecha		= (mensaje.SentAt ?? evento.Timestamp ?? DateTime.UtcNow).ToLocalTime(),
					Canal		= canal,
					Contacto	= Recortar(conversacion, 80),
					Nombre		= Recortar(chat.Nombre, 120),
					Conversacion = Recortar(mensaje.ConversationId ?? chat.ConversacionId, 80),
					Mensaje		= mensajeId,
					Cuenta		= (int?)(chat.CuentaNumint <= 0 ? null : chat.CuentaNumint),
					Ticket		= ticket,
					Tipo		= leido.Tipo,
					Ctwaclid	= leido.CtwaClid,
					Anuncio		= leido.Anuncio,
					Anuncionombre = leido.AnuncioNombre,
					Titulo		= leido.Titulo,
					Campana		= leido.Campana,
					Campananombre = leido.CampanaNombre,
					Conjunto	= leido.Conjunto,
					Conjuntonombre = leido.ConjuntoNombre,
					Cuentapubli	= leido.CuentaPublicitaria,
					Url			= leido.Url,
				};

				await GrabarAsync(db, fila, ticket, conversacion, ct);
			}
			catch (Exception ex)
			{
				Comunes.MyLogger.logger.Error(ex,
					"[CRM-Anuncios] No se pudo guardar el clic del anuncio de la conversación {Conversacion} ({Alias})",
					mensaje.ConversationId, alias);
			}
		}

		/// <summary>
		/// El evento que llega después, con el id del clic que el primero no pudo traer.
		///
		/// Se anota en el último clic de la conversación que todavía no lo tiene, dentro
		/// de la ventana. Sin ninguno pendiente, el clic se crea acá igual.
		/// </summary>
		public async Task CompletarClicAsync(
			string alias, ZernioWebhookEventoDTO evento, CancellationToken ct = default)
		{
			// Values are trimmed before cutting. A blank value becomes null and ends the method
			// without writing anything.
			string? clid = Recortar(evento.CtwaClid?.Trim(), 300);
			string? conversacion = Recortar(evento.ConversationId?.Trim(), 80);

			if (string.IsNullOrEmpty(clid) || string.IsNullOrEmpty(conversacion))
				return;

			await using var db = _dbFactory.CreateDbContext(alias);

			// The same click id already stored means a repeated event, so nothing is written.
			if (await db.Crm_Clics_Anuncios.AnyAsync(c => c.Ctwaclid == clid, ct))
				return; //este mismo clic: llegó más de una vez

			DateTime cuando = (evento.DetectedAt ?? evento.Timestamp ?? DateTime.UtcNow).ToLocalTime();
			DateTime desde = cuando - VentanaClic;

			// This takes the newest click of the conversation that still lacks a click id, inside
			// the window. For example, an event at 12:00 on the 10th only reaches clicks dated
			// 12:00 on the 3rd or later. Ties on Fecha go to the higher Numero.
			Crm_Clics_AnunciosModel? pendiente = await db.Crm_Clics_Anuncios
				.Where(c => c.Conversacion == conversacion && c.Ctwaclid == null && c.Fecha >= desde)
				.OrderByDescending(c => c.Fecha).ThenByDescending(c => c.Numero)
				.FirstOrDefaultAsync(ct);

			if (pendiente != null)
			{
				pendiente.Ctwaclid = clid;
				await db.SaveChangesAsync(ct);
				// This notice goes out only after the click id is saved, never before.
				_meta.AlCompletarClic(alias, conversacion); //la conversión de mensaje-a-anuncio ya puede emitirse
				return;
			}

			//Sin clic pendiente: se arma con lo que aportó el aviso anterior de la
			//conversación y el ticket, si sigue abierto.
			Crm_Clics_AnunciosModel? anterior = await db.Crm_Clics_Anuncios.AsNoTracking()
				.Where(c => c.Conversacion == conversacion)
				.OrderByDescending(c => c.Fecha).ThenByDescending(c => c.Numero)
				.FirstOrDefaultAsync(ct);

			// A ticket carried over from the earlier click is used only while it is still open.
			int? ticket = anterior?.Ticket is int t && await _tickets.TieneTicketAbiertoAsync(alias, t) ? t : null;
			var fila = new Crm_Clics_AnunciosModel
			{
				Fecha      = cuando,
				Canal      = "whatsapp",
				Contacto   = anterior?.Contacto,
				Nombre     = anterior?.Nombre,
				Conversacion = conversacion,
				Mensaje    = Recortar(evento.PlatformMessageId, 120),
				Cuenta     = anterior?.Cuenta,
				Ticket     = ticket,
				Tipo       = "ad",
				Ctwaclid   = clid,
			};

			await GrabarAsync(db, fila, ticket, anterior?.Contacto, ct);
			_meta.AlCompletarClic(alias, conversacion);
		}

		/// <summary>El clic y el anuncio al que apunta, por el ticket, la conversación o la cuenta.</summary>
		public async Task<CrmClicAnuncioDTO?> ClicAsync(
			string alias, int? ticket, string? conversacion, int? cuenta, CancellationToken ct = default)
		{
			await using var db = _dbFactory.CreateDbContext(alias);
			var consulta = db.Crm_Clics_Anuncios.AsNoTracking();
			Crm_Clics_AnunciosModel? clic = null;
			DateTime? metalead = null, metacompra = null;

			//Primero el clic que guarda la relación del ticket.
			if (ticket is > 0)
			{
				var rel = await db.Crm_Relaciones.AsNoTracking().Where(r => r.Numero == ticket.Value)
					.Select(r => new { r.Clicanuncio, r.Metalead, r.Metacompra }).FirstOrDefaultAsync(ct);

				// A relation without a click falls through to the conversation and then the
				// account lookups below. Metalead and Metacompra stay null in that case.
				if (rel?.Clicanuncio is int numero)
				{
					clic = await consulta.FirstOrDefaultAsync(c => c.Numero == numero, ct);
					metalead = rel.Metalead;
					metacompra = rel.Metacompra;
				}
			}

			// When a ticket gives no click, this falls back to the newest click of the
			// conversation, and after that to the newest click of the account.
			if (clic == null && !string.IsNullOrWhiteSpace(conversacion))
				clic = await consulta.Where(c => c.Conversacion == conversacion)
					.OrderByDescending(c => c.Fecha).ThenByDescending(c => c.Numero)
					.FirstOrDefaultAsync(ct);

			if (clic == null && cuenta is > 0)
				clic = await consulta.Where(c => c.Cuenta == cuenta)
					.OrderByDescending(c => c.Fecha).ThenByDescending(c => c.Numero)
					.FirstOrDefaultAsync(ct);

			return clic == null ? null : new CrmClicAnuncioDTO
			{
				Numero        = clic.Numero,
				Fecha         = clic.Fecha,
				Canal         = clic.Canal.Trim(),
				Tipo          = clic.Tipo?.Trim(),
				Anuncio		= clic.Anuncio?.Trim(),
				AnuncioNombre = clic.Anuncionombre?.Trim(),
				Titulo        = clic.Titulo?.Trim(),
				Campana		= clic.Campana?.Trim(),
				CampanaNombre = clic.Campananombre?.Trim(),
				Conjunto      = clic.Conjunto?.Trim(),
				ConjuntoNombre = clic.Conjuntonombre?.Trim(),
				Url           = clic.Url?.Trim(),
				Ticket        = clic.Ticket,
				ConIdDeClic   = !string.IsNullOrWhiteSpace(clic.Ctwaclid),
				MetaLead      = metalead,
				MetaCompra    = metacompra,
			};
		}

		/// <summary>
		/// Las personas que llegaron por un anuncio en el período, una por conversación (su primer
		/// clic), con el estado que dejó su ticket: compró si se le avisó la compra a Meta,
		/// calificado si el lead; y todos los anuncios y campañas del período para los desplegables.
		/// </summary>
		public async Task<CrmAnunciosPersonasDTO> PersonasAsync(string alias, CrmAnunciosFiltroDTO filtro, CancellationToken ct = default)
		{
			filtro ??= new CrmAnunciosFiltroDTO();
			await using var db = _dbFactory.CreateDbContext(alias);
			var consulta = db.Crm_Clics_Anuncios.AsNoTracking();
			if (filtro.Desde is DateTime desde)
				consulta = consulta.Where(c => c.Fecha >= desde.Date);
			if (filtro.Hasta is DateTime hasta)
			{
				DateTime fin = hasta.Date.AddDays(1);
				consulta = consulta.Where(c => c.Fecha < fin);
			}
			var clics = await consulta.OrderBy(c => c.Fecha).ThenBy(c => c.Numero).ToListAsync(ct);

			var resultado = new CrmAnunciosPersonasDTO
			{
				Anuncios = clics.Where(c => Texto(c.Anuncio) != null).GroupBy(c => Texto(c.Anuncio)!)
					.Select(g => new CrmAnuncioOpcionDTO { Id = g.Key, Nombre = g.Select(c => Texto(c.Anuncionombre) ?? Texto(c.Titulo)).FirstOrDefault(n => n != null) ?? "#" + g.Key })
					.OrderBy(o => o.Nombre).ToList(),
				Campanas = clics.Where(c => Texto(c.Campana) != null).GroupBy(c => Texto(c.Campana)!)
					.Select(g => new CrmAnuncioOpcionDTO { Id = g.Key, Nombre = g.Select(c => Texto(c.Campananombre)).FirstOrDefault(n => n != null) ?? "#" + g.Key })
					.OrderBy(o => o.Nombre).ToList(),
			};

			string? canal = Texto(filtro.Canal)?.ToLowerInvariant();
			string? anuncio = Texto(filtro.Anuncio);
			string? campana = Texto(filtro.Campana);
			var elegidos = clics
				.Where(c => canal == null || string.Equals(Texto(c.Canal), canal, StringComparison.OrdinalIgnoreCase))
				.Where(c => anuncio == null || Texto(c.Anuncio) == anuncio)
				.Where(c => campana == null || Texto(c.Campana) == campana)
				.GroupBy(c => Texto(c.Conversacion) ?? Texto(c.Contacto) ?? "#" + c.Numero)
				.Select(g => g.First())
				.ToList();

			var cuentasIds = elegidos.Where(c => c.Cuenta is > 0).Select(c => c.Cuenta!.Value).Distinct().ToList();
			var cuentas = await db.Cuentas.AsNoTracking().Where(c => cuentasIds.Contains(c.Numint))
				.Select(c => new { c.Numint, c.Nombre, c.Movil, c.Mail }).ToDictionaryAsync(c => c.Numint, ct);
			var ticketsIds = elegidos.Where(c => c.Ticket is > 0).Select(c => c.Ticket!.Value).Distinct().ToList();
			var tickets = await db.Crm_Relaciones.AsNoTracking().Where(r => ticketsIds.Contains(r.Numero))
				.Select(r => new { r.Numero, r.Metalead, r.Metacompra }).ToDictionaryAsync(r => r.Numero, ct);

			foreach (var clic in elegidos)
			{
				var cuenta = clic.Cuenta is int nc && cuentas.TryGetValue(nc, out var cu) ? cu : null;
				var ticket = clic.Ticket is int nt && tickets.TryGetValue(nt, out var ti) ? ti : null;
				var persona = Persona(Texto(cuenta?.Nombre) ?? Texto(clic.Nombre) ?? string.Empty,
					Texto(clic.Canal)?.ToLowerInvariant() ?? string.Empty, Texto(clic.Contacto), cuenta?.Movil, cuenta?.Mail, clic, clic.Fecha);
				persona.Ticket = clic.Ticket;
				persona.Origen = Texto(clic.Tipo);
				persona.Estado = ticket?.Metacompra != null ? CrmAnuncioEstado.Compro
					: ticket?.Metalead != null ? CrmAnuncioEstado.Calificado : CrmAnuncioEstado.Escribio;
				persona.CompraAvisadaMeta = ticket?.Metacompra;
				if (Texto(filtro.Estado) is { } estado && !string.Equals(persona.Estado, estado, StringComparison.OrdinalIgnoreCase))
					continue;
				resultado.Personas.Add(persona);
			}
			return resultado;
		}

		private static CrmPersonaAnuncioDTO Persona(
			string nombre, string red, string? idRed, string? movil, string? mail, Crm_Clics_AnunciosModel? clic, DateTime primerMensaje)
		{
			//En WhatsApp el id en la red ya es el teléfono; si no, el móvil de la cuenta.
			string? telefono = (red == "whatsapp" && idRed != null && idRed.Length >= 8 && idRed.All(char.IsDigit) ? idRed : null)
				?? WhatsApp.TelefonoWhatsApp.ParaEnviar(Texto(movil));
			// When several addresses are separated by ';', ',' or spaces, only the first one is
			// used. It is kept only if it contains '@'.
			string? correo = Texto(mail)?.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
				.FirstOrDefault()?.ToLowerInvariant();
			string[] palabras = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries);

			return new CrmPersonaAnuncioDTO
			{
				Nombre		= nombre,
				Telefono	= telefono == null ? null : "+" + telefono,
				Mail		= correo != null && correo.Contains('@') ? correo : null,
				Red			= red,
				IdEnLaRed	= idRed ?? (red == "whatsapp" ? telefono : null),
				Anuncio		= Texto(clic?.Anuncionombre) ?? Texto(clic?.Titulo)
					?? (Texto(clic?.Anuncio) is { } id ? "#" + id : null),
				AnuncioId	= Texto(clic?.Anuncio),
				Campana		= Texto(clic?.Campananombre) ?? (Texto(clic?.Campana) is { } camId ? "#" + camId : null),
				CampanaId	= Texto(clic?.Campana),
				PrimerMensaje = primerMensaje,
				//lo que arma la carga de Meta: la primera palabra es el nombre, el resto el apellido
				MetaNombre	= palabras.Length != 0 ? palabras[0].ToLowerInvariant() : null,
				MetaApellido = palabras.Length > 1
					? string.Join(' ', palabras[1..]).ToLowerInvariant() : null,
				MetaPais	= telefono != null && telefono.StartsWith("54", StringComparison.Ordinal) ? "ar" : null,
			};
		}

		/// <summary>Lo que viene en blanco es null; lo demás, sin espacios a los lados.</summary>
		private static string? Texto(string? texto) =>
			string.IsNullOrWhiteSpace(texto) ? null :texto.Trim();

		public static string? IdEnLaRed(string? chatId, string? telefono)
		{
			if (!string.IsNullOrWhiteSpace(telefono))
				return telefono.Trim();

			if (string.IsNullOrWhiteSpace(chatId))
				return null;

			int foto = chatId.IndexOf(':');

			// Only the text after the first colon is kept. "x:123" gives "123", while "x:" or a
			// value without a colon is returned whole.
			return foto < 0 || foto == chatId.Length - 1 ? chatId : chatId[(foto + 1)..];
		}

		/// <summary>Solo las redes de Meta traen clics de anuncios; el resto no se guarda.</summary>
		private static string? CanalDeMeta(string? plataforma) => (plataforma ?? "whatsapp").Trim().ToLowerInvariant() switch
		{
			"whatsapp"				=> "whatsapp",
			"instagram"				=> "instagram",
			"facebook" or "messenger" => "facebook",
			_						=> null,
		};

		/// <summary>
		/// El número sale del contador dentro de una transacción, con la estrategia de
		/// reintentos del contexto. Cuando hay ticket, en la misma transacción se le
		/// apunta el clic.
		/// </summary>
		private async Task GrabarAsync(
			SabioDbContext.SabioDbContext db, Crm_Clics_AnunciosModel fila,
			int? ticket, string? contacto, CancellationToken ct)
		{
			var estrategia = db.Database.CreateExecutionStrategy();

			await estrategia.ExecuteAsync(async () =>
			{
				// Clearing the tracker comes first because the strategy may run this block again
				// after a failure. Otherwise the row added on the failed attempt would still be
				// tracked and would be added a second time.
				db.ChangeTracker.Clear();
				await using var tx = await db.Database.BeginTransactionAsync(ct);

				// The number is drawn inside the transaction, so a rolled-back or retried attempt
				// draws a new one instead of reusing a number that was never committed.
				fila.Numero = await _pk.GetNextAsync<Crm_Clics_AnunciosModel>(db, ct);

				db.Crm_Clics_Anuncios.Add(fila);
				await db.SaveChangesAsync(ct);

				// The ticket is pointed at the click in the same transaction, so either both the
				// click row and the ticket link are saved or neither is.
				if (ticket is int t)
					await CrmAnunciosClics.ApuntarTicketAsync(db, t, fila.Numero, contacto, ct);

				await tx.CommitAsync(ct);
			});
		}

		private static readonly TimeSpan HusoArgentina = TimeSpan.FromHours(-3);

		//ventana de atribución de un anuncio de Meta
		private static readonly TimeSpan VentanaClic = TimeSpan.FromDays(7);


		/// <summary>
		/// This cuts without trimming. ("abcdef", 3) gives "abc", and a blank or whitespace-only
		/// text gives null.
		/// </summary>
		private static string? Recortar(string? texto, int largo) =>
			string.IsNullOrWhiteSpace(texto) ? null :texto.Length <= largo ? texto : texto[..largo];
	}
}
