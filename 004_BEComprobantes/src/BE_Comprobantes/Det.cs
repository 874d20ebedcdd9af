namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (nombre de la tabla de detalle), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproCon.Percepciones.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class Det
    {
        public static string Tabla() => null;
    }
}
