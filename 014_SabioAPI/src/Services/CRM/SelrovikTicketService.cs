using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.CRM;

/// <summary>Un adjunto de la tarjeta: nombre, tipo y el contenido en base64.</summary>
public sealed class SelrovikTicketArchivo
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; }
    public long Bytes { get; set; }
    public string Base64 { get; set; } = string.Empty;
}

/// <summary>
/// Lo que arma Selrovik para que después alguien lo confirme: la propuesta de ticket
/// recogida de la charla, o el pedido de Anticipo para Sabio. Se guarda en el store de
/// propuestas bajo la sesión de quien habla.
/// </summary>
public sealed class SelrovikTicketRegistro
{
    public string Id { get; set; } = string.Empty;

    /// <summary>Si lo armó Anticipo: el mismo pedido, para mandarlo a Sabio.</summary>
    public SoporteSabioPedidoDTO Sabio { get; set; }

    // --- la propuesta de Selrovik ---
    public int Cuenta { get; set; }
    public string CuentaNombre { get; set; } = string.Empty;
    public string CuentaCuit { get; set; }
    public SelrovikTicketContactoDTO Contacto { get; set; }
    public int AgenteNumero { get; set; }
    public string AgenteNombre { get; set; }
    public int Tiporelacion { get; set; }
    public int Motivo { get; set; }
    /// <summary>El nombre del motivo en CORE.</summary>
    public string Tipo { get; set; }
    /// <summary>El estado con que se crea el ticket.</summary>
    public int EstadoInicial { get; set; }
    public string EmpresaConsultada { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public List<SelrovikTicketArchivo> Archivos { get; set; } = [];

    /// <summary>Para que la tarjeta diga de qué charla salió: "tal empresa · tal persona".</summary>
    public string ArmadoPor { get; set; } = string.Empty;

    public SelrovikTicketEstado Estado { get; set; } = SelrovikTicketEstado.Pendiente;
    /// <summary>El número del ticket con que quedó.</summary>
    public int? TicketNumero { get; set; }
    public DateTime? Cuando { get; set; }
    public string Detalle { get; set; }
}

/// <summary>
/// La tarjeta de ticket de Selrovik: armada en la charla, vista y creada con un toque.
/// Se guarda bajo la sesión de quien mira. Mientras está "Pendiente" no hay ticket:
/// se puede mandar a Sabio (si es un pedido de Anticipo), crear en el CRM o descartar.
/// </summary>
public sealed class SelrovikTicketService : ServiceErrorBase
{
    private const string TipoTicket = "ticket";

    private readonly RalbeTiaPropuestaStore _propuestas;
    private readonly ICRMTicketsService _crm;
    private readonly ICrmMediaStorageService _media;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly SoporteSabioCliente _soporte;
    private readonly IHttpContextAccessor _http;

    public SelrovikTicketService(
        RalbeTiaPropuestaStore propuestas,
        ICRMTicketsService tickets,
        ICrmMediaStorageService media,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        SoporteSabioCliente soporte,
        IHttpContextAccessor http)
    {
        _propuestas = propuestas;
        _crm = tickets;
        _media = media;
        _configuration = configuration;
        _soporte = soporte;
        _http = http;
    }

    /// <summary>
    /// Guarda lo que armó Selrovik (o el aterrizaje de Anticipo) bajo la sesión de quien
    /// habla. <c>null</c> si no hay sesión: sin de quién es, la tarjeta nunca se ve.
    /// </summary>
    public string Guardar(SelrovikTicketRegistro registro)
    {
        var clave = Clave();
        if (clave is not { } c) return null;
        // The id is the first 12 hex characters of a new GUID without dashes. It is unique only
        // within the store key of alias, user and type.
        registro.Id = Guid.NewGuid().ToString("N")[..12];
        _propuestas.Guardar(c.Alias, c.Usuario, TipoTicket, registro, registro.Id);
        return registro.Id;
    }

    /// <summary>La tarjeta, lista para pintar. Con los motivos, los adjuntos y los archivos.</summary>
    public async Task<SelrovikTicketDTO> TarjetaAsync(string id)
    {
        var dto = new SelrovikTicketDTO();
        var reg = Recuperar(id, dto);
        if (reg is null) return dto;
        Vista(reg, dto);
        // Reasons are loaded only for a Pending CRM proposal. Sabio requests and finished cards
        // are shown without them.
        if (reg.Sabio is null && reg.Estado == SelrovikTicketEstado.Pendiente)
        {
            var c = Clave();
            if (c is { } k) dto.Motivos = await _crm.ObtenerMotivosAsync(k.Alias, reg.Tiporelacion);
        }
        return dto;
    }

    /// <summary>Crea el ticket en CORE, con el nombre y el mensaje que ya vinieron editados.</summary>
    public async Task<SelrovikTicketDTO> CrearAsync(string id, SelrovikTicketCrearRequestDTO pedido)
    {
        var dto = new SelrovikTicketDTO();
        var reg = Recuperar(id, dto);
        if (reg is null) return dto;

        // Only a Pending proposal can be filed. A created or discarded one returns an error and is
        // never filed twice.
        if (reg.Estado != SelrovikTicketEstado.Pendiente)
            return Fallar(dto, ServiceErrorBase.CreateParameterError(
                reg.Estado == SelrovikTicketEstado.Creado
                    ? $"Este ticket ya se creó (#{reg.TicketNumero})."
                    : "Este ticket se descartó: pedile a Selrovik que lo vuelva a armar."));

        // Lo que corrigieron en la tarjeta es lo que se cuenta.
        var titulo = (pedido.Titulo ?? string.Empty).Trim();
        var mensaje = (pedido.Mensaje ?? string.Empty).Trim();
        var descripcion = (pedido.Descripcion ?? string.Empty).Trim();
        if (titulo.Length == 0) return Fallar(dto, ServiceErrorBase.CreateParameterError("Falta el título del ticket."));
        if (mensaje.Length == 0 && descripcion.Length == 0)
            return Fallar(dto, ServiceErrorBase.CreateParameterError("Falta de qué se trata: escribí el mensaje o la descripción."));

        // Lista final de adjuntos: los que ya estaban sin los tachados + los que metieron a mano.
        var quitar = (pedido.QuitarAdjuntos ?? new List<string>()).ToHashSet(StringComparer.Ordinal);
        // Stored attachments whose Base64 is already empty are skipped here, since there is
        // nothing to send. Removal matches by Id with ordinal comparison, so a differently cased
        // id does not remove anything.
        var archivos = reg.Archivos.Where(a => !quitar.Contains(a.Id) && a.Base64.Length > 0)
            .Select(a => (a.Nombre, a.Tipo, a.Base64))
            .Concat((pedido.Adjuntos ?? new List<SelrovikTicketArchivoNuevoDTO>()).Select(a => (a.Nombre, a.Tipo, a.Base64))).ToList();
        // Size limits are checked before the session check and before any external call, so an
        // oversized upload fails without filing anything.
        var errorAdjuntos = ValidarArchivos(archivos);
        if (errorAdjuntos is not null) return Fallar(dto, ServiceErrorBase.CreateParameterError(errorAdjuntos));

        var c = Clave();
        if (c is not { } k)
            return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la sesión. Volvé a iniciar sesión."));

        // Si lo armó Anticipo: el mismo pedido, con lo corregido, llega a Sabio.
        if (reg.Sabio is { } sabio)
            return await MandarASabioAsync(reg, sabio, titulo, mensaje, descripcion, archivos, dto);

        // El motivo se valida contra CORE acá, no se le confía el número del cliente.
        if (pedido.Motivo > 0 && pedido.Motivo != reg.Motivo)
        {
            var motivo = (await _crm.ObtenerMotivosAsync(k.Alias, reg.Tiporelacion)).FirstOrDefault(m => m.Numero == pedido.Motivo);
            if (motivo is not null)
            {
                reg.Motivo = motivo.Numero;
                reg.Tipo = motivo.Nombre;
            }
        }

        // El contacto de la propuesta se agenda en la cuenta si todavía no lo está.
        var notas = new List<string>();
        // The contact is linked only when it is not yet registered and there is something to link
        // by, a contact number or a phone. A failure is recorded as a note rather than stopping
        // ticket creation.
        if (reg.Contacto is { Agendado: false } contacto && (contacto.Numint > 0 || !string.IsNullOrWhiteSpace(contacto.Telefono)))
            try
            {
                contacto.Numint = await _crm.VincularContactoAEmpresaAsync(contacto.Numint, reg.Cuenta, contacto.Telefono, contacto.Nombre);
                contacto.Agendado = true;
                notas.Add($"{contacto.Nombre} quedó agendado en {reg.CuentaNombre}");
            }
            catch (InvalidOperationException ex)
            {
                notas.Add($"no se pudo agendar a {contacto.Nombre}: {ex.Message}");
            }

        // The description sent with the ticket is capped at 1024 characters: 1023 characters plus
        // "…". A 1500-character description is sent as its first 1023 characters with the
        // ellipsis, and the full text follows as a note.
        var cortada = descripcion.Length > 1024;
        var apertura = new CrmAperturaTicketDTO
        {
            Titulo = titulo, Cuenta = reg.CuentaNombre, Tipo = reg.Tipo,
            ArmadoPor = reg.ArmadoPor, ConSelrovik = true, EmpresaConsultada = reg.EmpresaConsultada
        };
        int numero;
        try
        {
            numero = await _crm.CrearTicketConAliasAsync(new CrearTicketRequestDTO
            {
                Titulo = titulo.Length > 200 ? titulo[..200] : titulo,
                Descripcion = cortada ? descripcion[..1023] + "…" : descripcion,
                Cuenta = reg.Cuenta,
                Tiporelacion = reg.Tiporelacion,
                Motivo = reg.Motivo,
                Estado = reg.EstadoInicial,
                Agente = reg.AgenteNumero,
                MensajeInicial = mensaje.Length > 0 ? mensaje : descripcion,
                Apertura = apertura
            }, k.Alias);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            MyLogger.logger.Error(ex, "[CRM] No se pudo crear el ticket que armó Selrovik ({Cuenta})", reg.Cuenta);
            return Fallar(dto, ServiceErrorBase.CreateGenericError("No se pudo crear el ticket. Probá de nuevo en un momento.", ex, 500));
        }

        // Attachment messages and the note are authored by the proposal's agent. When there is
        // none, the configured AI agent id is used, with 1111 as the default.
        var autor = reg.AgenteNumero > 0 ? reg.AgenteNumero :
            _configuration.GetValue("Settings:SabioIA:WhatsApp:AgenteIAId", 1111);

        // The ticket already exists: a failure from here on is recorded as a note, so the card is
        // still saved as created and a retry does not file it twice.
        try
        {
            // La descripción se cortó: no se pierde, va completa aparte como nota.
            if (cortada)
                await _crm.EnviarMensajeAgenteAsync(numero, "Descripción completa:\n\n" + descripcion, autor, notaInterna: true);

            // Los adjuntos: cada archivo va como mensaje propio en el ticket; la apertura se
            // guarda con los detalles de los adjuntos.
            foreach (var (nom, tipo, b64) in archivos)
            {
                var resultado = await _crm.EnviarMensajeAgenteConMediaAsync(
                    numero, null, autor, Convert.FromBase64String(b64),
                    nom, TipomediaDe(tipo), notaInterna: true);
                // Only media messages that return a detail number are linked to the opening record.
                // The opening is saved only if at least one was linked and the opening carries a
                // detail.
                if (resultado.Detalle > 0) apertura.Adjuntos.Add(resultado.Detalle);
            }
            if (apertura.Adjuntos.Count > 0 && apertura.Detalle > 0)
                await _media.GuardarAperturaAsync(k.Alias, apertura.Detalle, apertura);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentNullException or InvalidOperationException or DbUpdateException)
        {
            notas.Add($"no se pudieron agregar la descripción completa o los adjuntos: {ex.Message}");
        }

        // Queda el registro con el resumen; los bytes no.
        reg.Titulo = titulo;
        reg.Mensaje = mensaje;
        reg.Descripcion = descripcion;
        // The saved list is rebuilt from the stored attachments minus the removed ones plus the
        // new ones, without the stored-empty filter used for sending, so the card still lists
        // items kept only as name and size. New attachments get no Id, so they can't be removed
        // later by id.
        reg.Archivos = [.. reg.Archivos.Where(a => !quitar.Contains(a.Id)),
            .. (pedido.Adjuntos ?? new List<SelrovikTicketArchivoNuevoDTO>()).Select(a => new SelrovikTicketArchivo { Nombre = a.Nombre, Bytes = Bytes(a.Base64) })];
        // Only the summary is persisted; clearing Base64 keeps attachment bytes out of the
        // proposal store once the ticket exists.
        foreach (var a in reg.Archivos) a.Base64 = string.Empty;
        reg.Estado = SelrovikTicketEstado.Creado;
        reg.TicketNumero = numero;
        reg.Cuando = DateTime.UtcNow;
        reg.Detalle = $"Ticket #{numero} para {reg.CuentaNombre}" +
            (archivos.Count > 0 ? $", con {archivos.Count} {(archivos.Count == 1 ? "archivo" : "archivos")}" : "") +
            (notas.Count > 0 ? "; " + string.Join("; ", notas) : "") + ".";
        Regrabar(reg);
        return Vista(reg, dto);
    }

    /// <summary>Manda el pedido de Anticipo a Sabio como tal, con lo corregido.</summary>
    private async Task<SelrovikTicketDTO> MandarASabioAsync(SelrovikTicketRegistro reg, SoporteSabioPedidoDTO sabio, string titulo, string mensaje, string descripcion, List<(string Nombre, string Tipo, string Base64)> archivos, SelrovikTicketDTO dto)
    {
        sabio.Titulo = titulo;
        sabio.Mensaje = mensaje;
        sabio.Descripcion = descripcion;
        sabio.Archivos = archivos.Select(a => new SelrovikTicketArchivoNuevoDTO { Nombre = a.Nombre, Tipo = a.Tipo, Base64 = a.Base64 }).ToList();
        var resultado = await _soporte.EnviarAsync(sabio);
        // The attachments are cleared whether or not the send succeeded, because the record keeps
        // this same request object when it is saved.
        sabio.Archivos = new(); // no persistimos bytes de adjuntos en el store
        if (!resultado.Success)
            // la propuesta sigue guardada: se puede reintentar.
            return Fallar(dto, resultado.Error ?? ServiceErrorBase.CreateGenericError("No se pudo mandar el pedido a Sabio.", null, 500));

        reg.Titulo = titulo;
        reg.Mensaje = mensaje;
        reg.Descripcion = descripcion;
        reg.Archivos = [.. archivos.Select(a => new SelrovikTicketArchivo { Nombre = a.Nombre, Bytes = Bytes(a.Base64) })];
        reg.Estado = SelrovikTicketEstado.Creado;
        reg.TicketNumero = resultado.TicketNumero;
        reg.Cuando = DateTime.UtcNow;
        reg.Detalle = $"Le llegó al equipo de Sabio como el ticket #{resultado.TicketNumero}" +
            (archivos.Count > 0 ? $", con {archivos.Count} {(archivos.Count == 1 ? "archivo" : "archivos")}" : "") + ". Te contestan por mail o por WhatsApp.";
        Regrabar(reg);
        return Vista(reg, dto);
    }

    /// <summary>Se descarta: no se crea nada.</summary>
    public SelrovikTicketDTO Descartar(string id)
    {
        var dto = new SelrovikTicketDTO();
        var reg = Recuperar(id, dto);
        if (reg is null) return dto;
        // A card that is already finished is returned as it is. Discarding is idempotent and never
        // overwrites a created ticket's outcome.
        if (reg.Estado != SelrovikTicketEstado.Pendiente) return Vista(reg, dto);
        reg.Estado = SelrovikTicketEstado.Descartado;
        reg.Cuando = DateTime.UtcNow;
        reg.Detalle = "Descartado: no se creó.";
        // A discarded card keeps its attachment names and sizes, but not the bytes.
        foreach (var a in reg.Archivos) a.Base64 = string.Empty;
        Regrabar(reg);
        return Vista(reg, dto);
    }

    /// <summary>Del mime al tipo de tarjeta de CORE.</summary>
    public static string TipomediaDe(string mime) => string.IsNullOrEmpty(mime) ? "documento" :
        mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "imagen" :
        mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? "video" :
        mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ? "audio" : "documento";

    /// <summary>Tamaño aproximado de los datos de un base64.</summary>
    public static long Bytes(string base64) => string.IsNullOrEmpty(base64) ? 0 : (base64.Length / 4) * 3;

    /// <summary>Pasan los adjuntos? Tope: 15 MB por archivo, 25 entre todos.</summary>
    public static string ValidarArchivos(IReadOnlyCollection<(string Nombre, string Tipo, string Base64)> archivos)
    {
        // Limits are in MiB: 15 × 1024 × 1024 = 15,728,640 bytes per file and 26,214,400 bytes in
        // total.
        const long topeArchivo = 15L * 1024 * 1024;
        const long topeTotal = 25L * 1024 * 1024;
        // Nombre of the default tuple is null, so a null result means no single file is over the
        // limit. A file that is over the limit but has a null name also gets through this check.
        var grande = archivos.FirstOrDefault(a => Bytes(a.Base64) > topeArchivo).Nombre;
        if (grande is not null) return $"«{grande}» pesa más de {topeArchivo / (1024 * 1024)} MB.";
        return archivos.Sum(a => Bytes(a.Base64)) > topeTotal ? $"Los archivos pasan los {topeTotal / (1024 * 1024)} MB entre todos: mandá menos." : null;
    }

    // --- varios ---

    private SelrovikTicketRegistro Recuperar(string id, SelrovikTicketDTO dto)
    {
        if (Clave() is not { } c)
        {
            Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la sesión. Volvé a iniciar sesión."));
            return null;
        }
        var reg = _propuestas.Recuperar<SelrovikTicketRegistro>(c.Alias, c.Usuario, TipoTicket, id);
        if (reg is null)
            Fallar(dto, ServiceErrorBase.CreateNotFoundError("Ese ticket ya no está (pasaron más de 14 días): pedile a Selrovik que lo vuelva a armar."));
        return reg;
    }

    private void Regrabar(SelrovikTicketRegistro r)
    {
        // Without a session nothing is saved and no error is reported. Callers have already
        // checked the session earlier in the same request.
        if (Clave() is { } c) _propuestas.Guardar(c.Alias, c.Usuario, TipoTicket, r, r.Id);
    }

    private static SelrovikTicketDTO Vista(SelrovikTicketRegistro r, SelrovikTicketDTO dto)
    {
        dto.Id = r.Id;
        dto.ASabio = r.Sabio is not null;
        dto.Desde = r.Sabio is { } s ? $"{s.Empresa} · {s.UsuarioNombre}" : null;
        // The conversation is shown only while the card is Pending.
        dto.Charla = r.Estado == SelrovikTicketEstado.Pendiente ? r.Sabio?.Charla : null;
        dto.Cuenta = r.Cuenta;
        dto.CuentaNombre = r.CuentaNombre;
        dto.CuentaCuit = r.CuentaCuit;
        dto.Contacto = r.Contacto;
        dto.AgenteNumero = r.AgenteNumero;
        dto.AgenteNombre = r.AgenteNombre;
        dto.Tipo = r.Tipo;
        dto.Motivo = r.Motivo;
        dto.Titulo = r.Titulo;
        dto.Mensaje = r.Mensaje;
        dto.Descripcion = r.Descripcion;
        dto.EmpresaConsultada = r.EmpresaConsultada;
        dto.Adjuntos = r.Archivos.Select(a => new SelrovikTicketAdjuntoDTO { Id = a.Id, Nombre = a.Nombre, Tipo = a.Tipo, Bytes = a.Bytes }).ToList();
        dto.Estado = r.Estado;
        dto.TicketNumero = r.TicketNumero;
        dto.Cuando = r.Cuando;
        dto.Detalle = r.Detalle;
        return dto;
    }

    private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
    {
        dto.Success = false;
        dto.Error = error;
        return dto;
    }

    private (string Alias, string Usuario)? Clave()
    {
        // Both alias and the "User" claim are required. Either one blank means there is no session
        // key, so nothing is read or saved.
        var principal = _http.HttpContext?.User;
        var alias = principal?.GetAlias();
        var usuario = principal?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
        return string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(usuario) ? null : (alias, usuario);
    }
}
