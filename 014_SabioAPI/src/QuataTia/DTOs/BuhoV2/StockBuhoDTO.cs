using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.BuhoV2
{
    /// <summary>
    /// Dónde hay un artículo (Stock Q). El artículo se puede consultar por
    /// código interno, código de barras o código abreviado.
    /// </summary>
    public record DondeHayBuhoDTO : BuhoResponseBaseDTO
    {
        /// <summary>
        /// Trimmed article code. When the lookup matched a barcode or short code, this holds the
        /// internal code it resolved to, not the text that was typed.
        /// </summary>
        public string? Codigo { get; init; }
        public string? Descri { get; init; }
        public string? Unidad { get; init; }

        /// <summary>Cantidad total sumando todos los depósitos y ubicaciones.</summary>
        public decimal Total { get; init; }

        /// <summary>
        /// Ordered with the operator's own depot first, then by quantity descending. Depots whose
        /// locations net to zero do not appear.
        /// </summary>
        public List<StockDepositoBuhoDTO> Depositos { get; init; } = new();
    }

    /// <summary>Cantidad de un artículo dentro de un depósito.</summary>
    public record StockDepositoBuhoDTO
    {
        public short Deposito { get; init; }
        public string? Nombre { get; init; }

        /// <summary>Depósito al que el operario tiene agregado (su centro habitual).</summary>
        public bool EsDelUsuario { get; init; }
        public decimal Cantidad { get; init; }

        /// <summary>
        /// Ordered with picking positions first, then by Hilo, then by Codigo.
        /// </summary>
        public List<StockPosicionBuhoDTO> Posiciones { get; init; } = new();
    }

    /// <summary>Cantidad de un artículo dentro de una posición.</summary>
    public record StockPosicionBuhoDTO
    {
        public int Ubicacion { get; init; }

        /// <summary>Código de la posición, p. ej. «PB.O.D-3».</summary>
        public string? Codigo { get; init; }
        public string? Nombre { get; init; }
        /// <summary>
        /// True only when the location is flagged as picking and is not flagged as manual.
        /// </summary>
        public bool Picking { get; init; }
        /// <summary>
        /// This is 0 when the location has no Ubicaciones_Art row.
        /// </summary>
        public int Hilo { get; init; }
        public decimal Cantidad { get; init; }
    }

    /// <summary>Dónde está una posición / una ubicación (§2.6 Q).</summary>
    public record StockUbicacionBuhoDTO : BuhoResponseBaseDTO
    {
        public int Ubicacion { get; init; }
        public string? Codigo { get; init; }
        public string? Nombre { get; init; }

        /// <summary>El parámetro es solo un número, como «480» (es la posición, no el artículo).</summary>
        public bool EsNumeroPosicion { get; init; }

        public string? DepositoCodigo { get; init; }
        public string? DepositoNombre { get; init; }

        /// <summary>Artículos que hay en la posición. Sin stock, la lista sale vacía.</summary>
        public List<StockArticuloBuhoDTO> Articulos { get; init; } = new();
    }

    /// <summary>Artículo y cantidad que hay dentro de una posición.</summary>
    public record StockArticuloBuhoDTO
    {
        public string? Codigo { get; init; }
        public string? Descri { get; init; }
        public decimal Cantidad { get; init; }
    }

    /// <summary>Productividad por operario (§2.8 Q).</summary>
    public record ProductividadBuhoDTO : BuhoResponseBaseDTO
    {
        public DateTime Desde { get; init; }
        /// <summary>
        /// This is today's date, so the range covers whole days, inclusive at both ends.
        /// </summary>
        public DateTime Hasta { get; init; }
        public List<ProductividadOperarioBuhoDTO> Operarios { get; init; } = new();
    }

    public record ProductividadOperarioBuhoDTO
    {
        public short Usuario { get; init; }
        public string? Nombre { get; init; }

        /// <summary>Pedidos abiertos en el período — lo que el operario empezó a preparar.</summary>
        public int Pedidos { get; init; }

        /// <summary>Líneas efectivamente preparadas — movimientos Detmovnoconart en estado 2.</summary>
        public int LineasPreparadas { get; init; }

        /// <summary>Unidades preparadas, sumadas sobre las líneas preparadas.</summary>
        public decimal UnidadesPreparadas { get; init; }

        /// <summary>Conteos de inventario registrados en los logs de la app.</summary>
        public int Conteos { get; init; }

        /// <summary>Reaprovisionamientos registrados en los logs de la app.</summary>
        public int Reaprovisionamientos { get; init; }

        /// <summary>Unidades movidas de con/sin cargo a ubicación, sumadas sobre los movimientos.</summary>
        public int Unidades { get; init; }

        /// <summary>
        /// Pickeos registrados en los logs de la app. NO es movimiento de stock;
        /// va separado del resto.
        /// </summary>
        public int Pickeos { get; init; }

        /// <summary>Movimientos de stock groseros: Conteos + Reaprovisionamientos.</summary>
        public int Movimientos => Conteos + Reaprovisionamientos;
    }
}
