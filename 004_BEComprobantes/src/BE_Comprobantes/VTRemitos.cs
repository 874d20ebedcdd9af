namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (formato del nombre de la tabla de detalle de cada remito y sus columnas), que lee: BE_Comprobantes/BEComproCon.Percepciones.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class VTRemitos
    {
        public static readonly VTRemitosTablaDet TablaDet = new VTRemitosTablaDet();

        public class VTRemitosTablaDet
        {
            public string Tabla() => null;
            public string CANFAC() => null;
            public string CANTID() => null;
            public string NUMINT() => null;
        }
    }
}
