/*
 * Defines the DTOs for a slaughter batch: its header, the tropas in it, each carcass half with its
 * pricing and costs, and the filters used to page the weighing list.
 */
using System;

namespace QuataTia.DTOs.Faenas.Costeo
{
    /// <summary>Cabecera de una faena.</summary>
    public class FaenaCabeceraDTO
    {
        public int Numero { get; set; }
        public string? NumeroFaena { get; set; }
        public DateTime Fecha { get; set; }
        public int Proveedor { get; set; }
        public string NombreProveedor { get; set; } = string.Empty;
        public int Frigorifico { get; set; }
        public string NombreFrigorifico { get; set; } = string.Empty;
        public int Cabezas { get; set; }
        public decimal KgVivo { get; set; }
        public decimal KgCanal { get; set; }
        /// <summary>
        /// ModoCompra defaults to "R" and Estado defaults to "B" when they are not set.
        /// </summary>
        public string ModoCompra { get; set; } = "R";
        public decimal Rinde { get; set; }
        public int Parametros { get; set; }
        public string Estado { get; set; } = "B";
        public string NombreEstado { get; set; } = string.Empty;
        public string? Obsolmedornes { get; set; }
        /// <summary>
        /// True only for exactly "B" or "P". A new header with the default "B" is editable, and any
        /// other code locks it.
        /// </summary>
        public bool Editable { get { return Estado == "B" || Estado == "P"; } }
    }

    public class FaenaTropaDTO
    {
        public int Numero { get; set; }
        public string? Serie { get; set; }
        public string? Tropa { get; set; }
        public int Productor { get; set; }
        public string NombreProductor { get; set; } = string.Empty;
        public int Cabezas { get; set; }
        public decimal KgVivo { get; set; }
        public int Medias { get; set; }
    }

    public class FaenaMediaDTO
    {
        public int Numero { get; set; }
        /// <summary>
        /// An int Tropa and a text NumeroTropa are two separate fields; this class does not keep
        /// them in step.
        /// </summary>
        public int Tropa { get; set; }
        public string? NumeroTropa { get; set; }
        public int Correlativo { get; set; }
        public int Garron { get; set; }
        public decimal Kilos { get; set; }
        public string? Tipificacion { get; set; }
        public string? Clase { get; set; }
        public short Gordura { get; set; }
        public string? Dc { get; set; }
        public decimal KgDecomiso { get; set; }
        public string Destino { get; set; } = "M";
        public decimal PrecioKg { get; set; }
        /// <summary>
        /// Subtotal, Flete, CostoCuarteo and Total are stored values, not computed here from
        /// PrecioKg and Kilos, so whoever fills the row sets each of them.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal Flete { get; set; }
        public decimal CostoCuarteo { get; set; }
        public decimal Total { get; set; }
    }

    public class FaenaRomaneoFiltrosDTO
    {
        public int Faena { get; set; }
        public string? Busqueda { get; set; }
        /// <summary>
        /// Paging defaults to page 1 with 50 rows per page when the caller leaves these out.
        /// </summary>
        public int Pagina { get; set; } = 1;
        public int RegistrosPorPagina { get; set; } = 50;
    }
}
