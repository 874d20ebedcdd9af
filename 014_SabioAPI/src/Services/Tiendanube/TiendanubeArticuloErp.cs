namespace SabioAPI.Services.Tiendanube
{
    // Lo que el mapeo lee por producto.
    public sealed record TiendanubeArticuloErp(string Codigo, string Descripcion, string Obsolmedornes, string Marca, string Rubro, string Subrubro, string CodigoBarras, int Fotos);
}
