/*
 * Requests closing the IVA book from FechaDesde, with HojaInicial and Paginas counts.
 */
namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaCierreRequestDTO
{
    public DateTime FechaDesde { get; set; }
    public int HojaInicial { get; set; }
    public int Paginas { get; set; }
}
