namespace SylaVel
{
    /// <summary>
    /// Lo que BE_Tesoreria lee del Entorno: los códigos de tesorería, los lados Debe/Haber de un renglón
    /// de asiento (las letras que escribe BE_Contabilidad), la fecha 1900-01-01 que marca una caja abierta
    /// (FCIERRE) y el nombre de PLANTRAN del traslado de efectivo entre cajas.
    /// </summary>
    public partial class Entorno
    {
        public CTZ CTZ { get; } = new CTZ();

        public static readonly string[] DebeHaber = { "D", "H" };

        public string FechaMinimaSQL => "1900-01-01";

        /// <summary>Texto oculto: se declara sin su texto.</summary>
        public string Tran_TrasladoEfectivoCaja { get; }
    }
}
