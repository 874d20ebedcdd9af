namespace QuataTia.DTOs.Articulos;

/// <summary>Los precios vigentes de un artículo en cada lista de precios.</summary>
public class NomtasPreciosArticuloModel
{
    public List<NomtasPrecioArticuloDTO> Precios { get; set; } = new();
}
