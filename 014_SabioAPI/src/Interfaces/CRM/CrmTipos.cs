using System;
using SabioAPI.Services;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// Estado de entrega/lectura de un mensaje del CRM (status de Meta) normalizado.
/// </summary>
public record EstadoMensajeCrm(string? Estado, string? Error, string? Reaccion);

/// <summary>Media a adjuntar a la carpeta de Firebird tras auto-reparar (ya descargada).</summary>
public record MediaPendienteCrm(byte[] Data, string Extension, string Tipomedia, string? NombreArchivo = null);

/// <summary>
/// Datos que el dato no guarda y el sidecar <c>.CRM</c> conserva: el <c>wamid</c> de la
/// grabación, el wamid contestado, la copia del texto en UTF-8 y la edición.
/// </summary>
public readonly record struct CrmWhatsAppSidecar(
    string? Wamid,
    string? ReplyTo,
    string? TextoUtf8,
    DateTime? EditadoEn = null,
    string? TextoAnterior = null)
{
    /// <summary>
    /// El texto en UTF-8 si, saneado, empieza con el texto de la base; si no, <c>null</c>.
    /// </summary>
    public string? TextoDe(string enLaBase)
    {
        // Null or empty on either side yields null. The comparison is ordinal, after sanitising
        // the UTF-8 copy, against the database text with trailing spaces trimmed, so padding in
        // the stored column does not block a match.
        if (string.IsNullOrEmpty(TextoUtf8) ||
            string.IsNullOrEmpty(enLaBase) ||
            !FirebirdIso88591Text.Sanear(TextoUtf8).StartsWith(enLaBase.TrimEnd(), StringComparison.Ordinal))
            return null;
        // The unsanitised UTF-8 copy is returned, not the database text.
        return TextoUtf8;
    }
}

/// <summary>
/// Valores para que una plantilla de Meta reemplace sus {{1}}, {{2}}... Son los nombres del
/// contacto, del agente y de la empresa, y el número del ticket; lo que no se conoce
/// queda nulo.
/// </summary>
public record CrmPlantillaContexto(string? Contacto = null, string? Agente = null, string? Empresa = null, int? Ticket = null);

/// <summary>
/// Resultado de un envío desde el CRM: exitoso o con el motivo del bloqueo (el de Meta,
/// por ejemplo que se cerró la ventana de 24h o el número no tiene WhatsApp).
/// </summary>
public readonly record struct CrmEnvioMensajeResultado(
    bool Entregado,
    string? Motivo = null,
    int Detalle = 0)
{
    /// <summary>
    /// Built fresh on each access; Motivo stays null and Detalle zero.
    /// </summary>
    public static CrmEnvioMensajeResultado Ok => new(true);

    /// <summary>
    /// A null, empty or whitespace-only reason is replaced by a generic message, so a failed result
    /// always carries a readable Motivo.
    /// </summary>
    public static CrmEnvioMensajeResultado NoEntregado(string? motivo)
        => new(false, string.IsNullOrWhiteSpace(motivo) ? "No se pudo enviar por WhatsApp." : motivo);
}
