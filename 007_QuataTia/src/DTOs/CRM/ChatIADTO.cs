namespace QuataTia.DTOs.CRM;

public class ComentarioRedDTO
{
    public string Id { get; set; } = string.Empty;
    public string Plataforma { get; set; } = string.Empty;
    public string? CuentaId { get; set; }
    public string PostId { get; set; } = string.Empty;
    public string? Texto { get; set; }
    public string? AutorId { get; set; }
    public string? AutorNombre { get; set; }

    // Los datos del perfil del autor (usuario y foto).
    public string? AutorUsuario { get; set; }
    public string? AutorFoto { get; set; }
    public DateTime? Fecha { get; set; }
    public bool EsRespuesta { get; set; }
    public string? PostTexto { get; set; }
    public string? PostImagen { get; set; }
    public string? PostLink { get; set; }

    // nuevo = sin responder; en_espera = ya leído, a la espera; atendido = listo.
    public string Estado { get; set; } = "nuevo";
    public string? Respuesta { get; set; }

    // Se respondió también con un mensaje privado, y su texto.
    public bool RespuestaPrivada { get; set; }
    public string? MensajePrivado { get; set; }
    public string? AtendidoPor { get; set; }
    public DateTime? AtendidoEn { get; set; }

    // La ventana de 7 días del privado por comentario de Meta: pasado el plazo el CRM
    // no ofrece el botón.
    public bool PuedeResponderPrivado => (Plataforma == "instagram" || Plataforma == "facebook")
        && Fecha is { } f && DateTime.Now - f < TimeSpan.FromDays(7);
}

/// <summary>
/// Lo que el agente manda desde el CRM para responder un comentario de una
/// red social: la respuesta pública, y de paso —si se pide— el mensaje
/// privado por Messenger o DM de Instagram (regla de Meta: un mensaje por
/// comentario, 7 días de ventana).
/// </summary>
public class ResponderComentarioDTO
{
    public string Texto { get; set; } = string.Empty;
    public bool Privado { get; set; }

    /// <summary>El mensaje privado; si se deja vacío, va la misma respuesta pública.</summary>
    public string? TextoPrivado { get; set; }
}
