namespace SabioAPI.Services
{
    /// <summary>
    /// Números de tipo de cuenta (tabla TIPOCUENTA) que compara CuentasService.
    /// </summary>
    public static class ConceptoTipoCuenta
    {
        /// <summary>
        /// Primer tipo que el alta rápida ya no ofrece. No file gives its number: 1..6 are the types
        /// CuentasService.Clientes lists (Cliente .. Caja), so it takes the next free value.
        /// </summary>
        public const short PROVEEDOR_OTROS_PAISES = 7;
    }
}
