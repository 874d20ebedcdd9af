/*
 * An edge between two trace nodes, matched by the Desde and Hasta Tabla/Asient pairs. It carries a
 * type, an optional amount, a Parcial flag and an integer Renglones.
 */
namespace QuataTia.DTOs.Comprobantes.Trazabilidad;

public class TrazaVinculoDTO
{
    public int DesdeAsient { get; set; }
    public string DesdeTabla { get; set; } = string.Empty;
    public int HastaAsient { get; set; }
    public string HastaTabla { get; set; } = string.Empty;
    public decimal? Monto { get; set; }
    public bool Parcial { get; set; }
    public int Renglones { get; set; }
    public string Tipo { get; set; } = string.Empty;
}
