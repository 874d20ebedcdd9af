using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;
using SabioAPI.RalbeTia.Tools;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Convierte un envío de la web (el diagnóstico, el pedido de demo de la vitrina o la entrevista con
/// Selrovik) en un ticket del CRM de soporte, con el motivo «Solicitud de presupuesto».
/// La cuenta se busca o se crea a partir del mail o del teléfono que dejó la persona; el ticket se abre
/// sin agente asignado, sin avisos y con un mensaje automático que indica de dónde llegó y cómo
/// prefiere que lo contacten.
/// </summary>
public sealed class LandingDiagnosticoService : ServiceErrorBase
{
    private readonly ICRMTicketsService tickets;
    private readonly SoporteSabioService soporte;
    private readonly IImplementacionesService implementaciones;

    private const string Motivo = "Solicitud de presupuesto";
    private const int MaxCampo = 200;
    private const int MaxComentario = 600;
    private const int MaxOpciones = 10;
    private const int MaxDescripcion = 1024;
    private static readonly string[] Preferencias = { "WhatsApp", "Llamada", "Mail", "Videollamada" };

    public LandingDiagnosticoService(ICRMTicketsService tickets, SoporteSabioService soporte, IImplementacionesService implementaciones)
    {
        this.tickets = tickets;
        this.soporte = soporte;
        this.implementaciones = implementaciones;
    }

    public bool TieneElCrm => soporte.TieneElCrm;

    /// <summary>Abre el ticket con lo que respondió en el diagnóstico. Con «Sitio» completo es un robot
    /// y sale como si hubiera andado, sin tocar la mesa.</summary>
    public async Task<LandingDiagnosticoResultadoDTO> CrearAsync(LandingDiagnosticoDTO d)
    {
        // A filled «Sitio» returns Success with no TicketNumero. A caller cannot tell this apart
        // from a real submission by the Success flag alone.
        if (!string.IsNullOrWhiteSpace(d.Sitio))
        {
            return new LandingDiagnosticoResultadoDTO { Success = true };
        }

        var nombre = Limpiar(d.Nombre);
        var empresa = Limpiar(d.Empresa);
        var contacto = Limpiar(d.Contacto);
        var descripcion = Resumen(d, nombre, empresa, contacto);

        return await AbrirAsync(
            nombre,
            empresa,
            contacto,
            d.Preferencia,
            descripcion,
            descripcion,
            "el diagnóstico de portal.example");
    }

    /// <summary>
    /// Vitrina: abre el ticket cuando el visitante pide una demo propia. Lo que dejó prendido y apagado
    /// en la vitrina va en la descripción, y la charla que tuvo con Selrovik se agrega debajo.
    /// </summary>
    public async Task<LandingDiagnosticoResultadoDTO> CrearDeVitrinaAsync(
        LandingDemoPedidoDTO d,
        string? rubro,
        IReadOnlyList<string> prendidas,
        IReadOnlyList<string> apagadas,
        string? charla,
        string? plantilla = null,
        IReadOnlyDictionary<string, bool>? piezas = null)
    {
        var nombre = Limpiar(d.Nombre);
        var empresa = Limpiar(d.Empresa);
        var contacto = Limpiar(d.Contacto);
        var comentario = Limpiar(d.Comentario, MaxComentario);

        var sb = new StringBuilder();
        sb.Append("Quién: ").AppendLine(string.Join(", ", new[] { nombre, empresa }.Where(x => x is not null)));
        sb.Append("Contacto: ").AppendLine(contacto);
        sb.Append("Prefiere: ").AppendLine(Preferencia(d.Preferencia));
        sb.Append("Pide: una demo propia").AppendLine(rubro is null ? "." : ", después de ver la vitrina de " + rubro + ".");

        if (prendidas.Count > 0)
        {
            sb.Append("Dejó prendido: ").AppendLine(string.Join(", ", prendidas));
        }

        if (apagadas.Count > 0)
        {
            sb.Append("Dejó apagado: ").AppendLine(string.Join(", ", apagadas));
        }

        if (comentario is not null)
        {
            sb.Append("Quiere ver: ").AppendLine(comentario);
        }

        var descripcion = sb.ToString().TrimEnd();

        // La charla con Selrovik se agrega debajo del resumen del comercio: el ticket muestra primero
        // quién y qué pidió y después la conversación entera.
        var mensajeInicial = string.IsNullOrWhiteSpace(charla)
            ? descripcion
            : descripcion + "\n\nLo que le preguntó a Selrovik en la vitrina:\n\n" + charla;

        var origen = rubro is null
            ? "la vitrina de portal.example"
            : "la vitrina de portal.example (la demo en vivo de " + rubro + ")";

        var (dto, cuenta) = await AbrirConCuentaAsync(nombre, empresa, contacto, d.Preferencia, descripcion, mensajeInicial, origen, "Pedido de demo desde la vitrina");

        // Both conditions are needed because an early failure returns cuenta 0 and an unset ticket
        // number. Only a ticket that was actually created is recorded as a demo request.
        if (dto is not null && dto.Success && dto.TicketNumero > 0 && cuenta > 0)
        {
            // This line is reached only when cuenta > 0. That in turn required a mail or a phone,
            // so contacto is non-null here, and the last fallback in the name chain cannot be null
            // either.
            await implementaciones.RegistrarPedidoAsync(soporte.AliasCrm, empresa ?? nombre ?? contacto!, cuenta, contacto!, plantilla, rubro, dto.TicketNumero, descripcion, piezas);
        }

        return dto;
    }

    /// <summary>
    /// La entrevista de Selrovik: el relevamiento ya armado va en la descripción, junto con quién es y
    /// cómo contactarlo, y la conversación entera se agrega al mensaje inicial del ticket.
    /// </summary>
    public async Task<LandingDiagnosticoResultadoDTO> CrearDeEntrevistaAsync(LandingEntrevistaCerrarDTO d, string relevamiento, string conversacion)
    {
        var nombre = Limpiar(d.Nombre);
        var empresa = Limpiar(d.Empresa);
        var contacto = Limpiar(d.Contacto);

        var sb = new StringBuilder();
        sb.Append("Quién: ").AppendLine(string.Join(", ", new[] { nombre, empresa }.Where(x => x is not null)));
        sb.Append("Contacto: ").AppendLine(contacto);
        sb.Append("Prefiere: ").AppendLine(Preferencia(d.Preferencia));
        // Unlike the other entry points, the relevamiento is not cleaned or capped here. Only the
        // later Recortar to MaxDescripcion limits what goes into Descripcion, while the message
        // keeps the full text.
        var descripcion = $"{sb}\n{relevamiento}";

        // La descripción queda arriba del todo: es lo primero que lee el agente abriendo el ticket.
        var mensajeInicial = descripcion + "\n\nLa entrevista con Selrovik:\n\n" + conversacion;

        return await AbrirAsync(nombre, empresa, contacto, d.Preferencia, descripcion, mensajeInicial, "la entrevista con Selrovik en portal.example");
    }

    private async Task<LandingDiagnosticoResultadoDTO> AbrirAsync(
        string? nombre,
        string? empresa,
        string? contacto,
        string? preferencia,
        string descripcion,
        string mensajeInicial,
        string origen,
        string asunto = "Pedido de cotización desde la web")
    {
        var (dto, _) = await AbrirConCuentaAsync(nombre, empresa, contacto, preferencia, descripcion, mensajeInicial, origen, asunto);
        return dto;
    }

    private async Task<(LandingDiagnosticoResultadoDTO Resultado, int Cuenta)> AbrirConCuentaAsync(
        string? nombre,
        string? empresa,
        string? contacto,
        string? preferencia,
        string descripcion,
        string mensajeInicial,
        string origen,
        string asunto)
    {
        var dto = new LandingDiagnosticoResultadoDTO { Success = true };

        // El contacto es un mail o, si no lo es, un teléfono: con eso se busca o se crea la cuenta.
        string? mail = EsMail(contacto) ? contacto : null;
        var telefono = mail is null ? Telefono(contacto) : null;

        if (mail is null && telefono is null)
        {
            return (Fallar(dto, CreateParameterError("Dejanos un teléfono o un mail para contactarte.")), 0);
        }

        var alias = soporte.AliasCrm;
        // Joins name and company as "Nombre (Empresa)" when both are present, or uses whichever
        // one exists; it is null when neither is.
        var quien = empresa is null ? nombre : nombre is null ? empresa : nombre + " (" + empresa + ")";

        var cuenta = mail is not null
            ? await tickets.BuscarOCrearCuentaContactoPorMailAsync(alias, mail, quien)
            : await tickets.BuscarOCrearCuentaContactoAsync(alias, telefono!, quien);

        if (cuenta <= 0)
        {
            return (Fallar(dto, CreateGenericError("No se pudo agendar el contacto en el CRM.", null, 500)), 0);
        }

        // The motive is looked up by the fixed name in Motivo, and its relation type then chooses
        // the initial state. That is why these two calls must run in this order.
        var (tipoRelacion, motivo, nombreMotivo, _) = await CrmTicketComun.MotivoAsync(tickets, alias, Motivo);
        var estado = await CrmTicketComun.EstadoInicialAsync(tickets, alias, tipoRelacion);

        // The title falls back to the contact itself when neither company nor name was given, and
        // it is capped at MaxCampo.
        var titulo = Recortar(asunto + ": " + (empresa ?? nombre ?? contacto), MaxCampo);

        var numero = await tickets.CrearTicketConAliasAsync(new CrearTicketRequestDTO
        {
            Titulo = titulo,
            Descripcion = Recortar(descripcion.Trim(), MaxDescripcion),
            Cuenta = cuenta,
            Tiporelacion = tipoRelacion,
            Motivo = motivo,
            Estado = estado,
            Agente = 0,
            MensajeInicial = mensajeInicial.Trim(),
            Apertura = new CrmAperturaTicketDTO
            {
                Titulo = titulo,
                Cuenta = quien ?? contacto,
                Tipo = nombreMotivo,
                ArmadoPor = nombre ?? "Un visitante de la web",
                DeLaWeb = true,
                Preferencia = Preferencia(preferencia),
            },
            SinAvisos = true,
            Canal = "web",
            Origen = "Formulario de la web",
        }, alias);

        // Mensaje automático con el origen del pedido y cómo prefiere que lo contacten.
        await tickets.EnviarMensajeAutomaticoAsync(alias, numero, $"Llegó de {origen}. Prefiere que lo contacten por {EnFrase(Preferencia(preferencia))}: {contacto}.", true);

        dto.TicketNumero = numero;
        return (dto, cuenta);
    }

    /// <summary>
    /// This gives the lowercase form for use in the middle of a sentence, except for "WhatsApp",
    /// which keeps its own capitals.
    /// </summary>
    private static string EnFrase(string preferencia) => preferencia switch
    {
        "WhatsApp" => "WhatsApp",
        _ => preferencia.ToLowerInvariant()
    };

    /// <summary>Válido si el contacto es un mail o un teléfono.</summary>
    public static bool ContactoValido(string contacto)
    {
        // Cleans the value first so the check sees the same collapsed text that the ticket flow
        // would use.
        contacto = Limpiar(contacto);
        return EsMail(contacto) || Telefono(contacto) is not null;
    }

    /// <summary>
    /// A missing or unknown preference falls back to the first entry, "WhatsApp". Matching ignores
    /// case and surrounding spaces, and the result is always one of the fixed entries.
    /// </summary>
    private static string Preferencia(string? preferencia) =>
        Preferencias.FirstOrDefault(p => string.Equals(p, preferencia?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Preferencias[0];

    private static string Resumen(LandingDiagnosticoDTO d, string? nombre, string? empresa, string? contacto)
    {
        var sb = new StringBuilder();
        // Empty or whitespace-only answers are skipped entirely, so no label is written without a
        // value.
        void den(string rotulo, string? valor)
        {
            if (!string.IsNullOrWhiteSpace(valor))
            {
                sb.Append(rotulo).Append(": ").AppendLine(valor);
            }
        }

        // Joining nothing yields an empty string, which den then skips.
        den("Quién", string.Join(", ", new[] { nombre, empresa }.Where(x => x is not null)));
        den("Rubro", Limpiar(d.Rubro));
        den("Personas que lo usarían", Limpiar(d.Personas));
        den("Vende por", Lista(d.Canales));
        den("Depósito", Limpiar(d.Deposito));
        den("Quiere sacarse de encima", Lista(d.Sacarse));
        den("Hoy trabaja con", Limpiar(d.Hoy));
        den("Web o redes", Limpiar(d.Web));
        den("Contacto", contacto);
        den("Prefiere", Preferencia(d.Preferencia));

        return sb.ToString().TrimEnd();
    }

    // Las respuestas con selección múltiple llegan como listas: se joinean antes de cargarlas.
    private static string? Lista(List<string>? opciones)
    {
        return opciones is null
            ? null
            : string.Join(", ", opciones.Take(MaxOpciones).Select(o => Limpiar(o)).Where(x => x is not null));
    }

    private static string? Limpiar(string? texto, int tope = 200)
    {
        // Splitting on a null separator array breaks on every whitespace character and drops empty
        // pieces, so tabs, newlines and runs of spaces collapse to single spaces. Input that is
        // only whitespace, or null, comes back as null rather than as an empty string.
        var limpio = string.Join(' ', (texto ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        return limpio.Length == 0 ? null : Recortar(limpio, tope);
    }

    /// <summary>
    /// The cut keeps tope - 1 characters and appends an ellipsis, so the result never exceeds tope.
    /// With tope 200, a 250-character text becomes 199 characters plus "…", 200 in all.
    /// </summary>
    private static string Recortar(string texto, int tope) => texto.Length <= tope ? texto : texto[..(tope - 1)] + "…";

    private static bool EsMail(string? contacto)
    {
        return contacto is not null && contacto.Contains('@') && MailAddress.TryCreate(contacto, out var mail) && mail.Address == contacto;
    }

    private static string? Telefono(string? contacto)
    {
        var digitos = new string((contacto ?? string.Empty).Where(char.IsDigit).ToArray());
        // One leading zero is dropped first, and a 10-digit number then gets the "549" prefix. For
        // example "011 4555-1234" gives 01145551234, then 1145551234, then 5491145551234. A number
        // that arrives with 54 already has more than 10 digits and is kept as it came.
        if (digitos.StartsWith('0'))
        {
            digitos = digitos[1..];
        }
        if (digitos.Length == 10)
        {
            digitos = "549" + digitos;
        }

        // Anything outside 10 to 15 digits counts as no phone. That includes strings with no
        // digits at all, which become empty after filtering.
        return digitos.Length >= 10 && digitos.Length <= 15 ? digitos : null;
    }

    private static LandingDiagnosticoResultadoDTO Fallar(LandingDiagnosticoResultadoDTO dto, ErrorModelDTO error)
    {
        dto.Success = false;
        dto.Error = error;
        return dto;
    }
}
