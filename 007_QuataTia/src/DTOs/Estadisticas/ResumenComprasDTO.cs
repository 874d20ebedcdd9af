/*
 * Shapes a purchase summary. The filters pick a client and hold transfer and exclusion settings.
 * The result holds period totals with a prior-year figure, a breakdown by channel and brand, brand
 * options, delivery cutoffs and monthly bar-chart figures. Every list and the breakdown start
 * non-null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Estadisticas
{
    public class ResumenComprasFiltrosDTO
    {
        public int? ClienteId { get; set; }
        public string? CompTransferLaboratorio { get; set; }
        public string? DtoTransferDrogueria { get; set; }
        public string? DtoTransferAdicional { get; set; }

        /// <summary>Códigos de marca a excluir del análisis (lista CSV). Vacío o null = sin exclusión.</summary>
        public string? MarcasExcluidas { get; set; }

        /// <summary>Códigos de laboratorio/causante a excluir (lista CSV).</summary>
        public string? CompExcluidos { get; set; }
    }

    public class ResumenComprasDTO
    {
        public List<PeriodoComprasDTO> Periodos { get; set; } = new();
        public DesgloseComprasDTO Desglose { get; set; } = new();
        public List<OpcionEstadisticaDTO> Marcas { get; set; } = new();
        public List<CorteRepartoDTO> Cortes { get; set; } = new();
        /// <summary>Ventas mensuales agrupadas para el gráfico de barras.</summary>
        public List<MesComprasDTO> Mensuales { get; set; } = new();
    }

    /// <summary>
    /// One delivery cutoff for a zone and turn. Dias holds day numbers, and HoraCorte is text while
    /// MinutoCorte is an optional number, so the two are set separately.
    /// </summary>
    public class CorteRepartoDTO
    {
        public string Zona { get; set; } = string.Empty;
        public string Turno { get; set; } = string.Empty;
        public string HoraCorte { get; set; } = string.Empty;
        public List<int> Dias { get; set; } = new();
        public int? MinutoCorte { get; set; }
    }

    public class OpcionEstadisticaDTO
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
    }

    /// <summary>
    /// FacturadoAnioAnterior is the only nullable total here, so null can mark a missing prior-year
    /// figure, as distinct from zero.
    /// </summary>
    public class PeriodoComprasDTO
    {
        public string Periodo { get; set; } = string.Empty;
        public DateTime FechaDesde { get; set; }
        public DateTime FechaHasta { get; set; }
        public decimal Facturado { get; set; }
        public decimal Unidades { get; set; }
        public int Comprobantes { get; set; }
        public decimal? FacturadoAnioAnterior { get; set; }
    }

    /// <summary>
    /// Nothing here bounds Mes or ties it to NombreMes, so whoever fills the row must keep them
    /// consistent.
    /// </summary>
    public class MesComprasDTO
    {
        public int Anio { get; set; }
        public int Mes { get; set; }
        /// <summary>Nombre del mes en español, p.ej. "Enero".</summary>
        public string NombreMes { get; set; } = string.Empty;
        public decimal Facturado { get; set; }
        public decimal Unidades { get; set; }
        public int Comprobantes { get; set; }
    }

    /// <summary>
    /// TieneCanales is stored, not computed from Canales, so the two can disagree if only one of
    /// them is set.
    /// </summary>
    public class DesgloseComprasDTO
    {
        public decimal NotasCredito { get; set; }
        public bool TieneCanales { get; set; }
        public List<ImporteEtiquetaDTO> Canales { get; set; } = new();
        public List<ImporteEtiquetaDTO> Marcas { get; set; } = new();
    }

    public class ImporteEtiquetaDTO
    {
        public string Etiqueta { get; set; } = string.Empty;
        public decimal Importe { get; set; }
    }

    /// <summary>
    /// UltimaCompra is nullable, so a row may carry a billed amount with no last-purchase date.
    /// </summary>
    public class ClienteComprasDTO
    {
        public int IdCliente { get; set; }
        public string NombreCliente { get; set; } = string.Empty;
        public decimal Facturado { get; set; }
        public DateTime? UltimaCompra { get; set; }
    }
}
