/*
 * Groups a Listas string, a short-keyed Nomtas dictionary and a NomtasPreciosArticuloModel, all
 * created non-null.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMListasDTO
{
    public string Listas { get; set; } = string.Empty;
    public Dictionary<short, string> Nomtas { get; set; } = new();
    public NomtasPreciosArticuloModel Precios { get; set; } = new();
}
