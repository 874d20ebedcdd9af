/*
 * Groups the DTOs for a batch cost summary and its analysis screen. The summary response wraps a
 * costing result from the calculators namespace with freight, parameter and snapshot fields,
 * including a DesdeSnapshot flag. The snapshot request names a batch and a close flag. The
 * analysis response returns cost evolution, supplier incidence and per-stage shrink lists for date
 * and batch filters.
 */
using System;
using System.Collections.Generic;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo
{
    public class FaenaResumenResponseDTO : ResponseModelDTO
    {
        public FaenaCabeceraDTO Faena { get; set; } = null!;
        /// <summary>
        /// Initialised to an empty result, so a response built without running a calculation still
        /// carries an object rather than null.
        /// </summary>
        public CosteoFaenaResultadoDTO Costeo { get; set; } = new();
        public decimal FleteEntregaCordoba { get; set; }
        public decimal FleteEntregaMendoza { get; set; }
        public string BaseCuarteo { get; set; } = "K";
        public int Parametros { get; set; }
        public DateTime? VigenciaParametros { get; set; }
        /// <summary>
        /// Snapshot, SnapshotGeneradoEn and DesdeSnapshot stay 0, null and false unless the builder
        /// sets them.
        /// </summary>
        public int Snapshot { get; set; }
        public DateTime? SnapshotGeneradoEn { get; set; }
        public bool DesdeSnapshot { get; set; }
    }

    public class FaenaResumenSnapshotRequestDTO
    {
        public int Faena { get; set; }
        /// <summary>
        /// A separate flag, so a snapshot can be requested with or without closing the batch.
        /// </summary>
        public bool CerrarFaena { get; set; }
    }

    public class FaenaEvolucionCostoDTO
    {
        public int Faena { get; set; }
        public DateTime Fecha { get; set; }
        public string Etiqueta { get; set; } = string.Empty;
        public decimal CampoKg { get; set; }
        public decimal GanchoKg { get; set; }
        public decimal BaseKg { get; set; }
    }

    public class FaenaIncidenciaProveedorDTO
    {
        public string Proveedor { get; set; } = string.Empty;
        public decimal Importe { get; set; }
        public decimal Kilos { get; set; }
        public decimal Porcentaje { get; set; }
    }

    public class FaenaMermaEtapaDTO
    {
        public string Etapa { get; set; } = string.Empty;
        public decimal Kilos { get; set; }
        public decimal MermaKg { get; set; }
        public decimal MermaPorcentaje { get; set; }
        /// <summary>
        /// Stored as given; no relation to Kilos or MermaKg is enforced in this class.
        /// </summary>
        public decimal PorcentajeSobreInicial { get; set; }
    }

    public class FaenaAnalisisFiltrosDTO
    {
        public DateTime? FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        /// <summary>
        /// Faena defaults to 0, and both dates are null when they are not given.
        /// </summary>
        public int Faena { get; set; }
    }

    public class FaenaAnalisisResponseDTO : ResponseModelDTO
    {
        public List<FaenaEvolucionCostoDTO> Evolucion { get; set; } = new();
        public List<FaenaIncidenciaProveedorDTO> Proveedores { get; set; } = new();
        public List<FaenaMermaEtapaDTO> Mermas { get; set; } = new();
        public int FaenaMerma { get; set; }
        public string EtiquetaFaenaMerma { get; set; } = string.Empty;
        public decimal RendimientoNoble { get; set; }
    }
}
