using QuataTia.DTOs.Configuration;

namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class ActualizarPreciosLookupsDTO
{
    public bool BloqueoArticulos { get; set; }
    public string FiltrosArticulos { get; set; } = string.Empty;
    public List<FiltroOpcionDTO> ListasPrecios { get; set; } = new();
    public string Perfiles { get; set; } = string.Empty;
    public List<short> TiposProductoLiberados { get; set; } = new();
}
