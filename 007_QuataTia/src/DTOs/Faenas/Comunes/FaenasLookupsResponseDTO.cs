/*
 * Extends ResponseModelDTO with faena lookup data: two dictionaries, which by type hold only one
 * name per key, and the Cuentas, DiasEntrega and Sucursales lists, all starting empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Comunes;

public class FaenasLookupsResponseDTO : ResponseModelDTO
{
    /// <summary>Código de artículo -> descripción.</summary>
    public Dictionary<string, string> Articulos { get; set; } = new();
    /// <summary>Número de ayudante -> nombre.</summary>
    public Dictionary<int, string> Ayudantes { get; set; } = new();
    public List<FaenaCuentaDTO> Cuentas { get; set; } = new();
    public List<FaenaDiaEntregaDTO> DiasEntrega { get; set; } = new();
    public List<FaenaSucursalDTO> Sucursales { get; set; } = new();
}
