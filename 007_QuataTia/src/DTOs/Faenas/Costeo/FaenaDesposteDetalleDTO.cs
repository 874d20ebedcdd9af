/*
 * Describes one line of a boning report, either an input or an output, with its weight, packaging
 * and costs. The two totals are computed from the stored values each time they are read, so they
 * cannot be set directly and never fall out of step with their parts.
 */
namespace QuataTia.DTOs.Faenas.Costeo
{
    public class FaenaDesposteDetalleDTO
    {
        public int Numero { get; set; }
        public string Tipo { get; set; } = "E";
        public string Descripcion { get; set; } = string.Empty;
        public string? Articulo { get; set; }
        public string? Cuarto { get; set; }

        public int CorrelativoOrigen { get; set; }
        public decimal Kilos { get; set; }
        public int Cajas { get; set; }
        public string? TipoBolsa { get; set; }
        public int UnidadesBolsa { get; set; }
        public string? NivelFrralsarendo { get; set; }
        public bool EsSubproducto { get; set; }

        /// <summary>Mano de obra por kg.</summary>
        public decimal ManoObraKg { get; set; }
        /// <summary>Mano de obra total = <see cref="ManoObraKg"/> × kg.</summary>
        public decimal ManoObraTotal { get { return decimal.Round(ManoObraKg * Kilos, 4); } }
        public decimal CostoBolsas { get; set; }
        public decimal CostoCajas { get; set; }
        /// <summary>
        /// Adds the rounded labour total to the bag and box costs. For example, ManoObraKg 0.5 and
        /// Kilos 10.25 give 5.125, and with CostoBolsas 2 and CostoCajas 3 the total is 10.125.
        /// </summary>
        public decimal CostoTotal { get { return ManoObraTotal + CostoBolsas + CostoCajas; } }
    }
}
