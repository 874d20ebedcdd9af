/*
 * Carries the outcome of a CAE request: whether it was authorized, the CAE data and receipt
 * number, and three lists of coded messages that MensajeError joins into one text.
 */
namespace QuataTia.DTOs.Afip;

public class SolicitarCaeResponseDTO
{
    public bool Autorizado { get; set; }
    public string? Cae { get; set; }
    public DateTime? CaeVencimiento { get; set; }
    public long? CbteNro { get; set; }
    public string? QrUrl { get; set; }

    /// <summary>
    /// AFIP devolvió el CAE, pero la factura no se pudo guardar.
    /// </summary>
    public bool GuardadoFallido { get; set; }
    /// <summary>
    /// The text lists Errores first, then Obsolmedornes, then Eventos, each line as "(code)
    /// message", with CRLF between lines; with all three lists empty it is an empty string.
    /// </summary>
    public string MensajeError
    {
        get
        {
            return string.Join("\r\n",
                Errores.Select(e => $"({e.Codigo}) {e.Mensaje}")
                    .Concat(Obsolmedornes.Select(o => $"({o.Codigo}) {o.Mensaje}"))
                    .Concat(Eventos.Select(ev => $"({ev.Codigo}) {ev.Mensaje}")));
        }
    }
    public List<MensajeAfipDTO> Errores { get; set; } = [];
    public List<MensajeAfipDTO> Obsolmedornes { get; set; } = [];
    public List<MensajeAfipDTO> Eventos { get; set; } = [];
}

public record MensajeAfipDTO(int Codigo, string Mensaje);
