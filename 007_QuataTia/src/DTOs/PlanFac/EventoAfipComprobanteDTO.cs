namespace QuataTia.DTOs.PlanFac;

/// <summary>Un evento, observación o error que ARCA (AFIP) devolvió al autorizar el comprobante.</summary>
public class EventoAfipComprobanteDTO
{
    public string Tipo { get; set; } = string.Empty;
    public int Codigo { get; set; }
    public string Mensaje { get; set; } = string.Empty;
}
