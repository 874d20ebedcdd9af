namespace SabioAPI.RalbeTia.WhatsApp;

/// <summary>Que sesion de WhatsApp se atribuyo a cada conversacion.</summary>
public sealed class SelrovikWhatsAppVinculo
{
    /// <summary>Usuario de la conversacion.</summary>
    public short Usuario { get; set; }

    /// <summary>Alias de la cuenta de la que se hablo.</summary>
    public string Alias { get; set; } = string.Empty;

    /// <summary>Conversacion vinculada.</summary>
    public string Conversacion { get; set; } = string.Empty;

    /// <summary>Telefono de la sesion a la que se atribuye la conversacion; <c>null</c> si no hay.</summary>
    public string? Telefono { get; set; }

    /// <summary>Cuando se atendio el mensaje.</summary>
    public DateTime Desde { get; set; }
}
