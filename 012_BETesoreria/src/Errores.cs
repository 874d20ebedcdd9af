namespace BE_Tesoreria
{
    /// <summary>
    /// Textos ocultos (nombres de parametro y columna, fragmentos SQL y mensajes de tesoreria), que leen: 012_BETesoreria/src/BETesoreria.ConsultasCaja.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class Errores
    {
        public static readonly string eCajaNoBorrada;
        public static readonly string eCajas;
        public static readonly string eConfiguracionNoPosible;
        public static readonly string eConsultarMovCajasPorTurno;
        public static readonly string eConsultarProceso;
        public static readonly string eConsultarTarjetasNoIntegradas;
        public static readonly string eConsultarTransferencias;
        public static readonly string eErrorAuto;
        public static readonly string eMovCajaInexistente;
        public static readonly string eMovChequesNoEncontrado;
        public static readonly string eNoEncuentraCajaTurno;
        public static readonly string eNoSonDatosCorrectos;
        public static readonly string eOperacionTarjeta;
        public static readonly string eTipoDeMovNoValido;
        public static readonly string tPermisoCaja;
    }
}
