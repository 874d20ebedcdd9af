namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (formatos y nombres de columnas), que leen: 004_BEComprobantes/src/BE_Comprobantes/CAEA.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class Txt
    {
        public static readonly string COD_FORMATFECHA8N;
        public static readonly string COD_FORMATHORACAE;
        public static readonly string COLNAME_COMPRO_COD;
        public static readonly string COS_P;
        public static readonly string C_APROB;
        public static readonly string C_PES;
        public static readonly string EXTSTRMK_OPCIONALESR62;
        public static readonly string JURIDI_GANAN;
        public static readonly string JURIDI_INGRE;
        public static readonly string JURIDI_IVA;
        public static readonly string N_CHARN;
        public static readonly string N_ECDOERRRPERAC;
        public static readonly string N_ECODE62DE;
        public static readonly string N_EIMPDAFDOR62DE;
        public static readonly string N_EINDEXDOR62DE;
        public static readonly string N_ELCOMPROBANTE;
        public static readonly string N_ENOSEPUDLABA;
        public static readonly string N_ENUMERO62DE;
        public static readonly string N_EOBSOLMEDORNPOSIBLE;
        public static readonly string N_GUION;
        public static readonly string N_NOSEENCUENTRALALETRA;
        public static readonly string N_NULO;
    }
}
