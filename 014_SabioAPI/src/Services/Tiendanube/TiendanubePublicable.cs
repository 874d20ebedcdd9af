using Comunes;
using QuataTia.DTOs.Tiendanube;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Promotional price and offer expiry are optional beside the base price, and the breakdown
    /// defaults to null.
    /// </summary>
    public sealed record TiendanubePublicable(
        decimal? Precio,
        decimal? Promocional,
        DateTime? OfertaVence,
        Dictionary<string, int?> PorUbicacion,
        TiendanubeDesgloseDTO Desglose = null)
    {
        /// <summary>
        /// Stock total del producto: la suma de las ubicaciones. Si alguna viene sin número (desconocida) el total
        /// no se puede afirmar y queda en null, igual que cada ubicación.
        /// </summary>
        public int? StockTotal => PorUbicacion.Values.Any(v => v is null) ? null : PorUbicacion.Values.Sum(v => v ?? 0);
    }
}
