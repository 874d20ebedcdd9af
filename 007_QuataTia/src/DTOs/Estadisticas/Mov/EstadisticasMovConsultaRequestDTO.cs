/*
 * Describes a movement-statistics query: the dimension rows are grouped by, single-total or
 * per-month columns, the metric shown in each cell, and whether the first or last rows are kept
 * and how many. It also carries a percentage switch and a set of optional filters. Enum members
 * take implicit numbers by position, so any value stored or sent as a number depends on this
 * order.
 */
namespace QuataTia.DTOs.Estadisticas.Mov
{
    /// <summary>
    /// Clientes is 0 and Modelo is 19, so inserting a member before the end shifts the number of
    /// every member after it.
    /// </summary>
    public enum EstadisticasMovDimension
    {
        Clientes,
        Articulos,
        Marcas,
        // No source gives numbers for the dimensions below: next free values, in the order the service's switches list them.
        Comprobante,
        Categoria,
        Localidad,
        Proveedor,
        Zona,
        Actividad,
        FormaPago,
        Moneda,
        Vendedor,
        Montador,
        Rubro,
        Subrubro,
        TipoItem,
        Responsabilidad,
        Sucursal,
        Deposito,
        Modelo
    }

    /// <summary>
    /// Totalizado is 0, so it is what a request gets when ModoColumnas is left unset.
    /// </summary>
    public enum EstadisticasMovModoColumnas
    {
        Totalizado,
        Mensualizado
    }

    public enum EstadisticasMovValorMetrica
    {
        Total,
        Comprobantes,
        Cantidad,
        // No source gives numbers for these: next free values.
        VentaNetaConIva,
        Movimientos
    }

    public enum EstadisticasMovModoFilas
    {
        Primeros,
        Ultimos
    }

    public class EstadisticasMovConsultaRequestDTO
    {
        public EstadisticasMovDimension Dimension { get; set; }
        public EstadisticasMovModoColumnas ModoColumnas { get; set; }
        public EstadisticasMovValorMetrica ValorMetrica { get; set; } = EstadisticasMovValorMetrica.Total;
        public EstadisticasMovModoFilas ModoFilas { get; set; } = EstadisticasMovModoFilas.Primeros;
        /// <summary>
        /// Starts at ten, and nothing here bounds it, so zero or negative values are accepted.
        /// </summary>
        public int CantidadFilas { get; set; } = 10;
        public bool MostrarPorcentaje { get; set; }
        /// <summary>
        /// Created up front, so Filtros is non-null unless a caller assigns null.
        /// </summary>
        public EstadisticasMovFiltrosDTO Filtros { get; set; } = new();
    }

    public class EstadisticasMovFiltrosDTO
    {
        public short? FilTipCom { get; set; }
        public short? FilRubro { get; set; }
        public short? FilSubRub { get; set; }
        public short? FilCatego { get; set; }
        public int? FilMarca { get; set; }
        public short? FilCencos { get; set; }
        public int? FilUniNeg { get; set; }
        public int? FilLocali { get; set; }
        public int? FilCtaCte { get; set; }
        public int? FilModelo { get; set; }
        public short? FilTipMov { get; set; }
        public short? FilDeposi { get; set; }
        public int? FilActivi { get; set; }
        public string? FilArticuloCodigo { get; set; }
        public string? FilArticuloTexto { get; set; }
        public string? FilCompro { get; set; }
        public short? FilVenPer { get; set; }
        public short? FilVenAte { get; set; }
        public DateTime? FilFechaDesde { get; set; }
        public DateTime? FilFechaHasta { get; set; }
        public string? Descom { get; set; }
        public int? Numfor { get; set; }
        public int? Nummon { get; set; }

        /// <summary>
        /// The Ofi group follows. In both groups a null nullable field carries no value, while the
        /// booleans always hold true or false.
        /// </summary>
        public int? OfiZona { get; set; }
        public short? OfiTipPro { get; set; }
        public bool OfiNoCont { get; set; }
        public bool OfiMovStk { get; set; }
        public int? OfiProvin { get; set; }
        public int? OfiCaja { get; set; }
        public bool OfiSolStk { get; set; }
        public int? OfiTurno { get; set; }
        public int? OfiProvee { get; set; }
        public bool OfiPresup { get; set; }
        public short? OfiSucurs { get; set; }
        /// <summary>
        /// These are the only two booleans that start true, so a request that omits them still
        /// sends them as true.
        /// </summary>
        public bool OfiContab { get; set; } = true;
        public bool OfiReales { get; set; } = true;
    }
}
