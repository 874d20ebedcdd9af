/*
 * Describes a document workflow. FlujoComprobanteDTO lists each comprobante with its table, sign,
 * stock and form fields. FlujoReglaDTO links an origin code to a destination code.
 * FlujoTrabajoResponseDTO returns both lists on top of ResponseModelDTO.
 */
using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.SistemaConfig
{
    public class FlujoComprobanteDTO
    {
        public short Tipo { get; set; }
        public string Codigo { get; set; } = "";
        public string Label { get; set; } = "";
        public string Tabla { get; set; } = "";
        public string Signo { get; set; } = "";
        public string Sigstk { get; set; } = "";
        public string Sigcpr { get; set; } = "";
        public bool Afestk { get; set; }
        public short Cprstk { get; set; }
        public bool Descpr { get; set; }
        public short Presup { get; set; }
        public string Formul { get; set; } = "";
        public string UseCase { get; set; } = "";
    }

    /// <summary>Una regla de trasladar de origen a destino.</summary>
    public class FlujoReglaDTO
    {
        public string Origen { get; set; } = "";
        public string Destino { get; set; } = "";
        public bool EsInicial { get; set; }
    }

    public class FlujoTrabajoResponseDTO : ResponseModelDTO
    {
        public List<FlujoComprobanteDTO> Comprobantes { get; set; } = new();
        public List<FlujoReglaDTO> Reglas { get; set; } = new();
        /// <summary>
        /// HayReglas and ErrorReglas travel beside the lists, so consumers read these fields rather
        /// than inferring the rule state from whether Reglas is empty.
        /// </summary>
        public bool HayReglas { get; set; }
        public string ErrorReglas { get; set; } = "";
    }
}
