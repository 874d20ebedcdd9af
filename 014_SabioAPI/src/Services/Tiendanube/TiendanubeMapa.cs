using System;
using System.Collections.Concurrent;
using Comunes;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>Un producto del catálogo de la tienda, tal como lo guarda el mapa por alias.</summary>
    public sealed class TiendanubeProductoMapa
    {
        /// <summary>Id en la tienda del producto.</summary>
        public long Id { get; set; }

        public string Url { get; set; }

        public string Nombre { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to "visible" when not set.
        /// </summary>
        public string Visibilidad { get; set; } = "visible";

        public string Marca { get; set; }

        public int Fotos { get; set; }

        /// <summary>La primera foto con URL (para el listado), si tiene.</summary>
        public string Foto { get; set; }

        public bool EnvioGratis { get; set; }

        public string Etiquetas { get; set; }

        public List<string> Atributos { get; set; } = new List<string>();

        /// <summary>Códigos de las categorías del catálogo.</summary>
        public List<long> Categorias { get; set; } = new List<long>();

        /// <summary>Cuándo se actualizó el producto en la tienda.</summary>
        public DateTime? Actualizado { get; set; }

        public List<TiendanubeVarianteMapa> Variantes { get; set; } = new List<TiendanubeVarianteMapa>();
    }

    /// <summary>Una variante del producto con los valores que eligen en la tienda, precio y stock.</summary>
    public sealed class TiendanubeVarianteMapa
    {
        public long Id { get; set; }

        /// <summary>
        /// The option values chosen in the store, joined in order after the product name in the
        /// sellable list.
        /// </summary>
        public List<string> Valores { get; set; } = new List<string>();

        public string Sku { get; set; }

        /// <summary>
        /// Null means no price; such a variant is never offered for a link unless it has a
        /// promotional price.
        /// </summary>
        public decimal? Precio { get; set; }

        /// <summary>
        /// When set, this price replaces Precio wherever the effective price is used.
        /// </summary>
        public decimal? Promocional { get; set; }

        /// <summary>
        /// Null is passed through as is to the sellable list.
        /// </summary>
        public int? Stock { get; set; }

        public decimal? Peso { get; set; }

        public string CodigoBarras { get; set; }

        /// <summary>El stock por ubicación de la tienda (null = ilimitado).</summary>
        public Dictionary<string, int?> PorUbicacion { get; set; } = new Dictionary<string, int?>();

        /// <summary>
        /// Defaults to true; false keeps the variant out of payment links.
        /// </summary>
        public bool Visible { get; set; } = true;
    }
}
