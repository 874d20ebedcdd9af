/*
 * Holds option lists for perceptions, namely Comprobantes, Cuentas, CuentasPercepcion and
 * Impuestos. Each list starts empty, and a NombreTipo string is included.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class PercepcionesLookupsDTO : ResponseModelDTO
{
    public List<PercepcionOpcionDTO> Comprobantes { get; set; } = new();
    public List<PercepcionOpcionDTO> Cuentas { get; set; } = new();
    public List<PercepcionOpcionDTO> CuentasPercepcion { get; set; } = new();
    public List<PercepcionOpcionDTO> Impuestos { get; set; } = new();
    public string NombreTipo { get; set; } = string.Empty;
}
