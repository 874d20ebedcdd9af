namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (mensajes), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproNoCon.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class ConstantesMensajes
    {
        public static readonly string Is104;
        public static readonly string Is111;
        public static readonly string Is391;
        public static readonly string Is530;
        public static readonly string Is534;
    }
}
