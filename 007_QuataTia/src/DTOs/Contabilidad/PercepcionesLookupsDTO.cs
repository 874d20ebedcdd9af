using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class PercepcionesLookupsDTO : ResponseModelDTO
{
    public bool Comprobantes { get; set; }
    public string Cuentas { get; set; } = string.Empty;
    public bool CuentasPercepcion { get; set; }
    public bool Impuestos { get; set; }
    public string NombreTipo { get; set; } = string.Empty;
}
