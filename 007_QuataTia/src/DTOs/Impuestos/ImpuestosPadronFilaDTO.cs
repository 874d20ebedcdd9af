namespace QuataTia.DTOs.Impuestos;

public class ImpuestosPadronFilaDTO
{
    public DateTime Desde { get; set; }
    public int Filas { get; set; }
    public DateTime? Hasta { get; set; }
    public string? Impuesto { get; set; }
    public int Jurisd { get; set; }
    public DateTime? Publicado { get; set; }

    /// <summary>El padrón cargado ya no rige: su vigencia terminó antes de hoy.</summary>
    public bool Vencido => Hasta is DateTime h && h < DateTime.Today;
}
