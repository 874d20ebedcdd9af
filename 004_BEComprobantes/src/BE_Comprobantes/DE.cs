namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (nombres de las tablas de remitos y de sus columnas), que lee: BE_Comprobantes/BEComproCon.Percepciones.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class DE
    {
        public static readonly DETabla Tabla = new DETabla();
        public static readonly DETablaDet TablaDet = new DETablaDet();

        public class DETabla
        {
            public string Tabla() => null;
        }

        public class DETablaDet
        {
            public string Tabla() => null;
            public string IDASIE() => null;
            public string IDREMI() => null;
        }
    }
}
