namespace SylaVel
{
    /// <summary>
    /// BusinessEntity de la suscripcion del Entorno. No hay servicio de suscripciones al que
    /// consultar: nada se da por suscripto ni pago.
    /// </summary>
    public class BESuscripcion
    {
        public Entorno EN { get; set; }

        public BESuscripcion(Entorno en)
        {
            EN = en;
        }
    }
}
