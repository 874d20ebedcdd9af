namespace BE_Tesoreria
{
    public partial class BETesoreria
    {
        // Textos ocultos (nombres de columna que lee TraspasarTotalesCaja en BETesoreria.Caja.cs):
        // se declaran sin su texto.
        private static readonly string IMPORTE;
        private static readonly string IMPORTEBASE;
        private static readonly string CPTO_MONEDA;
        private static readonly string InvDebCre;
    }
}
