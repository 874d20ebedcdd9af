/*
 * Reports the result of closing the IVA book: a Mensaje, the FechaDesde and a ProximaHoja number.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaCierreDTO : ResponseModelDTO
{
    public DateTime FechaDesde { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public int ProximaHoja { get; set; }
}
