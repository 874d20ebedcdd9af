using System.Text;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Arma, en la base del CRM, el ticket con el que una empresa le avisa a Sabio
/// que necesita ayuda (POST /soporte/tickets, llamado por Selrovik).
///
/// El ticket se crea sin avisos y cada detalle (contexto, descripción completa,
/// charla, revisión y archivos) queda como mensaje interno.
/// </summary>
public sealed class SoporteSabioService : ServiceErrorBase
{
    private readonly SabioAPI.Interfaces.CRM.ICRMTicketsService _tickets;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly SabioAPI.Interfaces.CRM.ICrmMediaStorageService _media;
    private readonly IConfiguracionEmpresasService _empresas;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    /// <summary>
    /// Alias del CRM al que van los tickets de ayuda (Settings:SabioIA:AliasCrmParque,
    /// por defecto «seldetia»).
    /// </summary>
    public string AliasCrm
    {
        get
        {
            var v = _configuration["Settings:SabioIA:AliasCrmParque"]?.Trim();
            // A blank or whitespace-only setting falls back to the default alias, so a missing key
            // never yields an empty alias.
            return string.IsNullOrWhiteSpace(v) ? "seldetia" : v;
        }
    }

    /// <summary>Si hay configuración para el alias del CRM.</summary>
    public bool TieneElCrm
        => _empresas.ObtenerConfigPorAlias(AliasCrm) != null;

    public SoporteSabioService(
        SabioAPI.Interfaces.CRM.ICRMTicketsService tickets,
        ISabioDbContextFactory dbFactory,
        SabioAPI.Interfaces.CRM.ICrmMediaStorageService media,
        IConfiguracionEmpresasService empresas,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _tickets = tickets;
        _dbFactory = dbFactory;
        _media = media;
        _empresas = empresas;
        _configuration = configuration;
    }

    /// <summary>Topes de la charla y de la revisión que se adjuntan al ticket.</summary>
    private const int MaxCharla = 30000;
    private const int MaxRevision = 15000;

    public async Task<SoporteSabioResultadoDTO> CrearAsync(SoporteSabioPedidoDTO pedido)
    {
        var dto = new SoporteSabioResultadoDTO();

        var titulo = (pedido.Titulo ?? string.Empty).Trim();
        var mensaje = (pedido.Mensaje ?? string.Empty).Trim();
        var descripcion = (pedido.Descripcion ?? string.Empty).Trim();
        // Only digits count, so "30-12345678-9" and "30123456789" both give 11 digits; any other
        // count stops the request before the database is opened.
        var digitosCuit = new string((pedido.Cuit ?? string.Empty).Where(char.IsDigit).ToArray());

        // Either the message or the description is enough; the title alone is not.
        if (titulo.Length == 0 || (mensaje.Length == 0 && descripcion.Length == 0))
            return Fallar(dto, CreateParameterError("Faltan el título y de qué se trata."));
        if (digitosCuit.Length != 11)
            return Fallar(dto, CreateParameterError(
                "La empresa no tiene un CUIT cargado: Sabio no la puede identificar."));

        // Attachments are validated up front so a bad file rejects the whole request before any
        // ticket exists.
        var archivos = (pedido.Archivos ?? new List<SelrovikTicketArchivoNuevoDTO>())
            .Select(a => (a.Nombre, a.Tipo, a.Base64)).ToList();
        var errorArchivos = SelrovikTicketService.ValidarArchivos(archivos);
        if (errorArchivos != null)
            return Fallar(dto, CreateParameterError(errorArchivos));

        var alias = AliasCrm;

        await using var db = _dbFactory.CreateDbContext(alias);

        // 1) El ticket se abre a la cuenta de la empresa.
        var cuenta = await CuentaPorCuitAsync(db, pedido.Cuit, digitosCuit);
        if (cuenta is null)
            return Fallar(dto, CreateNotFoundError(
                $"La empresa (CUIT {pedido.Cuit}) no figura como cliente de Sabio: escribiles por WhatsApp o por mail."));

        // 2) La persona que pidió ayuda se agenda como contacto de esa cuenta.
        if (!string.IsNullOrWhiteSpace(pedido.UsuarioMail))
        {
            try
            {
                var cuentaContacto = await _tickets.BuscarOCrearCuentaContactoPorMailAsync(
                    alias, pedido.UsuarioMail, pedido.UsuarioNombre);
                // Skips linking when lookup returned nothing (zero or less) or when the contact is
                // the company account itself.
                if (cuentaContacto > 0 && cuentaContacto != cuenta.Value.Numint)
                    await _tickets.VincularContactoAEmpresaAsync(
                        cuentaContacto, cuenta.Value.Numint, null, pedido.UsuarioNombre, null, alias);
            }
            catch (InvalidOperationException exc)
            {
                // Failing to record the contact is logged and the ticket is still created; only
                // InvalidOperationException is absorbed.
                Comunes.MyLogger.logger.Warning(exc,
                    "[Soporte] No se pudo agendar a {Mail} en la cuenta {Cuenta}",
                    pedido.UsuarioMail, cuenta.Value.Numint);
            }
        }

        // 3) El ticket. Tipo de relación, motivo y estado inicial salen de la configuración del CRM.
        var (tipoRelacion, motivo, _, _) =
            await RalbeTia.Tools.CrmTicketComun.MotivoAsync(_tickets, alias, null);
        var estado = await RalbeTia.Tools.CrmTicketComun.EstadoInicialAsync(_tickets, alias, tipoRelacion);

        // La descripción tiene tope: si se corta, la completa va después como mensaje interno.
        var cortada = descripcion.Length > 1024;

        var apertura = new CrmAperturaTicketDTO
        {
            Titulo = titulo,
            Cuenta = cuenta.Value.Nombre,
            ArmadoPor = string.IsNullOrWhiteSpace(pedido.UsuarioNombre) ? "Un usuario" : pedido.UsuarioNombre.Trim(),
            ConSelrovik = true,
        };

        // Title is cut to 200 characters; the description to 1023 plus an ellipsis, 1024 in all,
        // matching the 1024 threshold above.
        var numero = await _tickets.CrearTicketConAliasAsync(new CrearTicketRequestDTO
        {
            Titulo = titulo.Length > 200 ? titulo[..200] : titulo,
            Descripcion = cortada
                ? descripcion[..1023] + "…"
                : descripcion,
            Cuenta = cuenta.Value.Numint,
            Tiporelacion = tipoRelacion,
            Motivo = motivo,
            Estado = estado,
            Agente = 0,
            MensajeInicial = mensaje.Length > 0 ? mensaje : descripcion,
            Apertura = apertura,
            SinAvisos = true,
            Canal = "selrovik",
            Origen = $"Selrovik de {pedido.Empresa}",
        }, alias);

        var contexto = new StringBuilder();
        contexto.Append($"Pedido desde el portal de {pedido.Empresa} (alias {pedido.Alias}), con Selrovik.");
        contexto.Append($"\nQuién: {pedido.UsuarioNombre}");
        if (!string.IsNullOrWhiteSpace(pedido.UsuarioLogin)) contexto.Append($" (usuario {pedido.UsuarioLogin})");
        if (!string.IsNullOrWhiteSpace(pedido.UsuarioMail)) contexto.Append($" · {pedido.UsuarioMail}");
        if (!string.IsNullOrWhiteSpace(pedido.Pantalla)) contexto.Append($"\nPantalla: {pedido.Pantalla}");

        // Context goes first so it appears before the full description, conversation and review in
        // the ticket.
        await _tickets.EnviarMensajeAutomaticoAsync(alias, numero, contexto.ToString(), notaInterna: true);

        if (cortada)
            await _tickets.EnviarMensajeAutomaticoAsync(alias, numero,
                "Descripción completa:\n\n" + descripcion, notaInterna: true);

        // Conversation and review keep their last characters, where the most recent exchange is.
        var charla = Recortar(pedido.Charla, MaxCharla);
        if (charla != null)
            await _tickets.EnviarMensajeAutomaticoAsync(alias, numero,
                "Lo que hablaron con Selrovik:\n\n" + charla, notaInterna: true);

        var revision = Recortar(pedido.Revision, MaxRevision);
        if (revision != null)
            await _tickets.EnviarMensajeAutomaticoAsync(alias, numero,
                "Lo que revisó Selrovik:\n\n" + revision, notaInterna: true);

        // Cada archivo va como mensaje interno y su detalle queda anotado en la apertura.
        var canalWhatsApp = _tickets.ObtenerAgenteCanalWhatsAppId();
        // Base64 was already checked by ValidarArchivos, so the decode here relies on that
        // validation.
        foreach (var (nombreOriginal, tipoMime, base64) in archivos)
        {
            var envio = await _tickets.EnviarMensajeAgenteConMediaAsync(
                ticketNumero: numero,
                texto: null,
                agenteNumero: canalWhatsApp,
                mediaBytes: Convert.FromBase64String(base64),
                fileName: nombreOriginal,
                tipomediaNombre: SelrovikTicketService.TipomediaDe(tipoMime),
                notaInterna: true,
                aliasForzado: alias);
            // Only attachments that got a positive detail id are recorded in the opening.
            if (envio.Detalle > 0) apertura.Adjuntos.Add(envio.Detalle);
        }

        // The opening is saved only if something was attached and the opening itself has a detail
        // id.
        if (apertura.Adjuntos.Count > 0 && apertura.Detalle > 0)
            await _media.GuardarAperturaAsync(alias, apertura.Detalle, apertura);

        dto.TicketNumero = numero;
        dto.Cuenta = cuenta.Value.Nombre;
        return dto;
    }

    /// <summary>
    /// La cuenta de la empresa se busca por su CUIT, tal como vino, sólo con sus
    /// dígitos o con guiones. Si hubiera más de una cuenta con ese CUIT se elige una sola.
    /// </summary>
    private static async Task<(int Numint, string Nombre)?> CuentaPorCuitAsync(
        SabioDbContext.SabioDbContext db, string cuit, string digitos)
    {
        var crudo = cuit.Trim();
        // Needs exactly 11 digits, guaranteed by the caller: 30123456789 becomes 30-12345678-9.
        var conGuiones = $"{digitos[..2]}-{digitos.Substring(2, 8)}-{digitos[10]}";
        var candidatos = await db.Cuentas.AsNoTracking()
            .Where(c => c.Tipo == 1 && c.Cuit != null &&
                        (c.Cuit == crudo || c.Cuit == digitos || c.Cuit == conGuiones))
            .Select(c => new { c.Numint, c.Nombre })
            .ToListAsync();

        if (candidatos.Count == 0) return null;

        // With duplicates, the first account found with a case file wins, else the first
        // candidate; the order among several case files is whatever the query returns.
        if (candidatos.Count > 1)
        {
            // Se prefiere la que ya tiene expediente; si ninguna tiene, la primera encontrada.
            var ids = candidatos.Select(c => c.Numint).ToList();
            var conExpediente = await db.Crm_Expediente.AsNoTracking()
                .Where(e => ids.Contains(e.Cuenta))
                .Select(e => e.Cuenta)
                .FirstOrDefaultAsync();

            var elegida = candidatos.FirstOrDefault(c => c.Numint == conExpediente)
                          ?? candidatos[0];
            return (elegida.Numint, elegida.Nombre ?? string.Empty);
        }

        return (candidatos[0].Numint, candidatos[0].Nombre ?? string.Empty);
    }

    private static string? Recortar(string? texto, int tope)
    {
        var t = texto?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        // Keeps the tail: with tope 5, "abcdefgh" becomes "…defgh". Blank or null text yields null
        // so no empty message is sent.
        return t.Length <= tope ? t : "…" + t[^tope..];
    }

    private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
    {
        dto.Success = false;
        dto.Error = error;
        return dto;
    }
}
