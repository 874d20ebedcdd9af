namespace SabioAPI.Services
{
    /// <summary>
    /// Tipo de cuenta de usuario según el claim "TipoUsuario", como lo lee CobrosPagosService: la
    /// cuenta administradora de la empresa es el usuario interno (0), el único que ve todas las
    /// cajas y lee su propia unidad de negocio.
    /// </summary>
    public enum TipoCuentaDB
    {
        Administrador = TipoUsuario.Interno
    }
}
