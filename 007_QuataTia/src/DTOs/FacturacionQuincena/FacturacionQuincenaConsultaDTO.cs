/*
 * Holds query filters: CodArt and CodOcc strings, Cuenta and Obra numbers, a Desde–Hasta range and
 * a VerTodos switch. FacturacionQuincenaDetalleDTO inherits all of them.
 */
namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaConsultaDTO
{
    public string CodArt { get; set; } = string.Empty;
    public string CodOcc { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public int Obra { get; set; }
    public bool VerTodos { get; set; }
}
