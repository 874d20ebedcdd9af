namespace QuataTia.DTOs.ComprobantesCon;

public class LocalidadEntregaDTO
{
    /// <summary>LOCALIDADES.NUMERO: lo que viaja como localidad de entrega (LOCENT) del comprobante.</summary>
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? CodigoPostal { get; set; }
    /// <summary>La provincia de la localidad: con ella se decide qué percepciones provinciales aplican.</summary>
    public short Provincia { get; set; }
    public string? ProvinciaNombre { get; set; }
}
