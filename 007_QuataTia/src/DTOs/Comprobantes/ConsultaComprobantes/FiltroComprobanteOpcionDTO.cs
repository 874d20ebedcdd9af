namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

/// <summary>Un comprobante en los filtros de la consulta: código y nombre, su tipo, su tabla y si compromete stock.</summary>
public class FiltroComprobanteOpcionDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public short Tipcom { get; set; }
    public string Tabla { get; set; } = string.Empty;
    public bool ComprometeStock { get; set; }
}
