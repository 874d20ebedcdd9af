/*
 * Describes one machine record joined to its account and Sucursal data, including identifiers,
 * names, public IP and remote-desktop id. The non-nullable strings start empty, so a missing value
 * reads as empty text. Alta, UltimoAviso, Sucursal and Version are nullable, so a value that was
 * never set stays distinct from a default date, branch 0 or an empty version. Baja and EnLinea are
 * plain bools defaulting to false.
 */
namespace QuataTia.DTOs.CRM;

public class SoporteEquipoDTO
{
    public DateTime? Alta { get; set; }
    public bool Baja { get; set; }
    public string Base { get; set; } = string.Empty;
    public string Cliente { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public string Cuit { get; set; } = string.Empty;
    public bool EnLinea { get; set; }
    public string EquipoId { get; set; } = string.Empty;
    public string EquipoNombre { get; set; } = string.Empty;
    public string HardId { get; set; } = string.Empty;
    public string IpPublica { get; set; } = string.Empty;
    public string Maquina { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string NombreSucursal { get; set; } = string.Empty;
    public string RustDeskId { get; set; } = string.Empty;
    public int? Sucursal { get; set; }
    public DateTime? UltimoAviso { get; set; }
    public string? Version { get; set; }
}
