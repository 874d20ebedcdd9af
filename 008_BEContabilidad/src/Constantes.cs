namespace BE_Contabilidad
{
    /// <summary>
    /// Constantes de los asientos.
    /// </summary>
    public static class Constantes
    {
        /// <summary>
        /// Comienzo del concepto de los asientos de traspaso (BETesoreria los graba como "Traspaso de caja ..."):
        /// al borrar uno de ellos se borran tambien sus movimientos de cupones y de cheques.
        /// </summary>
        public const string CONCEPMOVCUP = "Traspaso";
    }
}
