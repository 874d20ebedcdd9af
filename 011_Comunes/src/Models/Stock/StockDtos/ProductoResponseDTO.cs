/*
 * A paged product response built on ResponseModelDTO. It holds a product list, a total count, the
 * current page and the page total. The list starts empty, never null.
 */
using Comunes.Models.Stock;
using NetStandard.Comunes.Models;
using System.Collections.Generic;

namespace Comunes.Models.Stock.StockDtos
{
    public class ProductoResponseDTO : ResponseModelDTO
    {
        public int TotalCount { get; set; }
        public List<Producto> ListaProductos { get; set; } = new List<Producto>();
        public int PaginaActual { get; set; }
        public int TotalPaginas { get; set; }
    }
}
