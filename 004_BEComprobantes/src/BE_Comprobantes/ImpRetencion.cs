namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (nombre de tabla y palabras de las fórmulas de retención), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproCon.Percepciones.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class ImpRetencion
    {
        public static string Tabla() => null;
        public static string vArchivo() => null;
        public static string vBuscarTotal() => null;
        public static string vEntero() => null;
        public static string vFormula() => null;
        public static string vFuncion() => null;
        public static string vNumerico() => null;
        public static string vReferencia() => null;
        public static string vTexto() => null;
    }
}
