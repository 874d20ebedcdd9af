/*
 * Holds plain data types for the price policy. DatosBasePrecio carries an article's price inputs.
 * ResultadoDescuento gathers the outcome of a discount calculation, and DescuentoDto is the
 * internal row shape used during that calculation.
 */
using System.Text.Json;
using QuataTia.DTOs.Escritorio;

namespace SabioAPI.Services.Domain
{
    public class DatosBasePrecio
    {
        public string Codart { get; set; } = string.Empty;
        public decimal Cosrep { get; set; }
        public decimal Prelis { get; set; }
        public decimal Poruti { get; set; }
        public decimal Iva { get; set; }
        public decimal Bonifi { get; set; }
        public decimal Impint { get; set; }
        public short Moneda { get; set; }
    }

    public class ResultadoDescuento
    {
        public decimal Descue { get; set; }
        public decimal Benefi { get; set; }
        public decimal Fusionado { get; set; }
        /// <summary>
        /// String properties default to empty strings rather than null, and the lists start out
        /// empty.
        /// </summary>
        public string Strdes { get; set; } = "";
        public string Nomdes { get; set; } = "";
        public string Colordes { get; set; } = "";
        public string Minimos { get; set; } = "";
        public List<short> TiposDescuentoIds { get; set; } = new();
        /// <summary>
        /// PoliticaPreciosDtosHelper reads this list and keeps only its distinct positive values,
        /// so zeros or repeats here are never recorded.
        /// </summary>
        public List<int> DescuentosIds { get; set; } = new();
        public List<EscritorioDescuentoVentaDTO> Aplicados { get; set; } = new();
        public string Strnofus { get; set; } = "";
        /// <summary>
        /// Set per result, and nothing in these files reads it.
        /// </summary>
        public bool TieneTipoSolicitado { get; set; }
    }

    /// <summary>
    /// DTO interno para cálculo de descuentos.
    /// </summary>
    internal class DescuentoDto
    {
        /// <summary>
        /// Most identifying fields are nullable, so a discount row can leave article, rubro,
        /// subrubro or marca unset.
        /// </summary>
        public int? Numint { get; set; }
        public string? Codart { get; set; }
        public short? Rubro { get; set; }
        public short? Subrub { get; set; }
        public short? Marca { get; set; }
        public string? Strdes { get; set; }
        public bool Acumul { get; set; }
        public bool Sumado { get; set; }
        public string? Color { get; set; }
        public string? Nombre { get; set; }
        public short? Tipo { get; set; }
        public decimal Volume { get; set; }
        public bool Engrupo { get; set; }
        public decimal? Maximo { get; set; }
        public bool CtrVig { get; set; }
        /// <summary>
        /// Nullable, like Maximo, so a row may carry no multiplier.
        /// </summary>
        public decimal? Multip { get; set; }
        public DateTime? Fecvig { get; set; }
        public DateTime? Feccad { get; set; }
        public decimal CanUsado { get; set; }
        public string? Descripcion { get; set; }
        public short? Priori { get; set; }
        public short? SinDto { get; set; }
    }
}
