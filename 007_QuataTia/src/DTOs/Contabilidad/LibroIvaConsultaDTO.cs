/*
 * Holds IVA book rows with TotalNeto, TotalIva, TotalNoGravado, TotalRetPer and TotalGeneral sums,
 * plus the Totalizado flag.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaConsultaDTO : ResponseModelDTO
{
    public List<LibroIvaFilaDTO> Filas { get; set; } = new();
    public decimal TotalGeneral { get; set; }
    public decimal TotalIva { get; set; }
    public decimal TotalNeto { get; set; }
    public decimal TotalNoGravado { get; set; }
    public decimal TotalRetPer { get; set; }
    public bool Totalizado { get; set; }
}
