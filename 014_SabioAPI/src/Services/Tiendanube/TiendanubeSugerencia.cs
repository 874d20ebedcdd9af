/*
 * Immutable record grouping a Nombre, its Propiedades and a list of TiendanubeVarianteErp items.
 */
using System.Collections.Generic;

namespace SabioAPI.Services.Tiendanube
{
    public sealed record TiendanubeSugerencia(string Nombre, List<string> Propiedades, List<TiendanubeVarianteErp> Articulos);
}
