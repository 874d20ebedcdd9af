namespace QuataTia.DTOs.RalbeTia;

/// <summary>One behaviour (COMPOR) of a voucher type: its key, its catalog label and group, and its value.</summary>
public class ComprobanteComportamientoDTO
{
    public string Clave { get; set; } = string.Empty;
    public string Etiqueta { get; set; } = string.Empty;
    public string? Grupo { get; set; }

    /// <summary>Null when the behaviour carries no value.</summary>
    public string? Valor { get; set; }
}
