/*
 * Immutable record holding an article's codes and descriptions, plus Rubro, Subrubro and Marca,
 * each with its numeric id and name.
 */
namespace SabioAPI.Services.Tiendanube
{
    public sealed record TiendanubeArticuloVenta(
        string Codigo,
        string Descripcion,
        string Abreviado,
        short Rubro,
        string NombreRubro,
        short Subrubro,
        string NombreSubrubro,
        int Marca,
        string NombreMarca);
}
