/*
 * Data shapes for the print style ABM: a listing item and its response with a total, the full
 * detail of a style, requests to save or copy one, the save response, a preview filter and the
 * option lists for the form's combos. The listing and ABM responses extend ResponseModelDTO, so
 * they carry its shared fields besides their own. Margins and Genret are nullable, so an unset
 * value stays distinct from zero.
 */
using System.Collections.Generic;

namespace QuataTia.DTOs.EstilosImpresion
{
    public class EstiloImpresionItemDTO
    {
        public short Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Tabla { get; set; } = string.Empty;
        /// <summary>Código de cat. AFIP (tabla cat.tipos_comprobantes).</summary>
        public short Tipcom { get; set; }
        public short Tipimp { get; set; }
    }

    public class EstilosImpresionListadoResponseDTO : DTOModels.ResponseModelDTO
    {
        public int Total { get; set; }
        /// <summary>
        /// Items starts as an empty list, so a response with no rows serializes an empty array
        /// instead of null; Total is set separately.
        /// </summary>
        public List<EstiloImpresionItemDTO> Items { get; set; } = new();
    }

    public class EstiloImpresionDetalleDTO
    {
        public short Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Tabla { get; set; } = string.Empty;
        public short Tipimp { get; set; }
        /// <summary>0=Vertical, 1=Horizontal.</summary>
        public short Orient { get; set; }
        /// <summary>1=A4, 2,4,5=A5, 3=Tickets.</summary>
        public short Tiphoj { get; set; }
        /// <summary>
        /// These four margins are nullable floats, so null means the margin was not given, which
        /// differs from an explicit 0.
        /// </summary>
        public float? Hleft { get; set; }
        public float? Hright { get; set; }
        public float? Htop { get; set; }
        public float? Hbotto { get; set; }
        public short? Genret { get; set; }
        /// <summary>Código de catálogo AFIP del tipo de comprobante.</summary>
        public short Tipcom { get; set; }
        /// <summary>Estilo XML del informe.</summary>
        public string? Rptxml { get; set; }
    }

    public class EstiloImpresionGrabarRequestDTO
    {
        /// <summary>
        /// Estilo defaults to a new empty detail, so the wrapper is never null after construction.
        /// </summary>
        public EstiloImpresionDetalleDTO Estilo { get; set; } = new();
    }

    public class EstiloImpresionAbmResponseDTO : DTOModels.ResponseModelDTO
    {
        public short Numero { get; set; }
        public string? Mensaje { get; set; }
    }

    public class EstiloImpresionCopiarRequestDTO
    {
        public short NumeroOrigen { get; set; }
        /// <summary>
        /// A copy needs both numbers: NumeroOrigen is the source style and NumeroDestino the
        /// destination.
        /// </summary>
        public short NumeroDestino { get; set; }
    }

    public class EstiloImpresionPreviewFiltroDTO
    {
        public int Asiento { get; set; }
        /// <summary>
        /// CodCom is nullable while Asiento is a plain int that defaults to 0.
        /// </summary>
        public string? CodCom { get; set; }
    }

    /// <summary>Opciones de los combos del ABM (datos de la tabla cat.).</summary>
    public class EstilosImpresionLookupsDTO
    {
        /// <summary>
        /// Every lookup list starts empty, so a missing category yields an empty combo rather than
        /// null.
        /// </summary>
        public List<EstiloImpresionLookupItemDTO> TiposImpresion { get; set; } = new();
        public List<EstiloImpresionLookupItemDTO> Tablas { get; set; } = new();
        public List<EstiloImpresionLookupItemDTO> Orientaciones { get; set; } = new();
        public List<EstiloImpresionLookupItemDTO> TiposHoja { get; set; } = new();
        public List<EstiloImpresionLookupItemDTO> TiposComprobante { get; set; } = new();
    }
}
