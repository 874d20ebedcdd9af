using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

/// <summary>
/// Un mail de un buzón de Selrovik: el que está en la bandeja o el que ya mandó.
/// </summary>
public class SelrovikMailDTO : ResponseModelDTO
{
    public string Id { get; set; } = string.Empty;

    /// <summary>De cuál de sus buzones es.</summary>
    public string Buzon { get; set; } = string.Empty;

    public MailModo Modo { get; set; }

    public string? RespondeA { get; set; }

    /// <summary>
    /// Recipient and attachment lists start empty, not null.
    /// </summary>
    public List<MailDireccionDTO> Para { get; set; } = [];
    public List<MailDireccionDTO> Cc { get; set; } = [];
    public string Asunto { get; set; } = string.Empty;
    public string Html { get; set; } = string.Empty;
    public List<SelrovikMailAdjuntoDTO> Adjuntos { get; set; } = [];

    public SelrovikMailEstado Estado { get; set; }
    public DateTime? Cuando { get; set; }

    /// <summary>Por qué quedó sin mandar, cuando quedó sin mandar.</summary>
    public string? Detalle { get; set; }

    /// <summary>A dónde lleva cliqueándolo; null si no tiene a dónde ir.</summary>
    public string? Link { get; set; }
}

/// <summary>Un adjunto de un mail de Selrovik: la bandeja no lo trae, sino su id (para bajarlo).</summary>
public class SelrovikMailAdjuntoDTO
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Size in bytes, so the list can show it without downloading.
    /// </summary>
    public long Bytes { get; set; }
}
