/*
 * Describes one sucursal by its codes, Deposito, descriptions, Direccion, Telefono, zone and
 * flags. The lookup, user-context and parameter responses also use this type.
 */
namespace QuataTia.DTOs.Faenas.Comunes;

public class FaenaSucursalDTO
{
    public bool Activo { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public short Deposito { get; set; }
    /// <summary>
    /// Codigo, Nombre and Zona default to empty strings, while the descriptions, Direccion,
    /// Localidad and Telefono may be null.
    /// </summary>
    public string? DescripcionCorta { get; set; }
    public string? DescripcionLarga { get; set; }
    public string? DescripcionZona { get; set; }
    public int DiasEntrega { get; set; }
    public string? Direccion { get; set; }
    public bool EsOficina { get; set; }
    public bool EsVirtual { get; set; }
    public string? Localidad { get; set; }
    public bool Marca { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Telefono { get; set; }
    public string Zona { get; set; } = string.Empty;
}
