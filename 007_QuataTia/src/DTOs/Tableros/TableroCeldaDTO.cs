namespace QuataTia.DTOs.Tableros
{
    /// <summary>Dónde va cada visual en el escritorio.</summary>
    public class TableroCeldaDTO
    {
        public string Visual { get; set; } = string.Empty;
        /// <summary>
        /// Grid units: X counts from 0 within TableroReglas.Columnas, and Y counts rows from the
        /// top.
        /// </summary>
        public int X { get; set; }
        public int Y { get; set; }
        /// <summary>
        /// Default size of 4×4 units.
        /// </summary>
        public int W { get; set; } = 4;
        public int H { get; set; } = 4;
    }
}
