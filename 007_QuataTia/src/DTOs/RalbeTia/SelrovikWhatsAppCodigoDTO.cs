namespace QuataTia.DTOs.RalbeTia;

/// <summary>El código para vincular el WhatsApp del usuario con Selrovik.</summary>
public sealed class SelrovikWhatsAppCodigoDTO
{
    /// <summary>Por qué no se dio un código; null cuando salió.</summary>
    public string Error { get; set; }

    public string Codigo { get; set; }

    /// <summary>El texto que el usuario manda por WhatsApp al número del canal.</summary>
    public string Mensaje { get; set; }

    public string NumeroCanal { get; set; }

    /// <summary>Enlace de wa.me con el mensaje ya escrito; null sin número del canal.</summary>
    public string Link { get; set; }

    public DateTime VenceUtc { get; set; }
}
