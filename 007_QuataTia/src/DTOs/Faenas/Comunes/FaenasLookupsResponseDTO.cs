using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Comunes;

public class FaenasLookupsResponseDTO : ResponseModelDTO
{
    public string Articulos { get; set; } = string.Empty;
    public string Ayudantes { get; set; } = string.Empty;
    public List<FaenaCuentaDTO> Cuentas { get; set; } = new();
    public List<FaenaDiaEntregaDTO> DiasEntrega { get; set; } = new();
    public List<FaenaSucursalDTO> Sucursales { get; set; } = new();
}
