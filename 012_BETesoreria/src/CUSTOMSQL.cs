namespace BE_Tesoreria
{
    /// <summary>
    /// Textos ocultos (nombres de parametro y columna, fragmentos SQL y mensajes de tesoreria), que leen: 012_BETesoreria/src/BETesoreria.ChequesPropios.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class CUSTOMSQL
    {
        public static string asientos_toma_fileLinkord() => null;
        public static string asientos_validar_fileLinkord() => null;
        public static string asientos_validar_fileLinkord1() => null;
        public static string class_eliminar_motivos() => null;
        public static string class_eliminar_motivos1() => null;
        public static string class_eliminar_movcho() => null;
        public static string class_eliminar_movcho_detasientos() => null;
        public static string eliminarMov() => null;
    }
}
