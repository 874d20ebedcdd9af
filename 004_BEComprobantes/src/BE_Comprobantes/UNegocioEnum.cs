namespace BE_Comprobantes
{
    /// <summary>
    /// Business-unit forms whose use case BEComproCon looks up (Sistema.GetUseCase's sForm, which it
    /// upper-cases, as "COMPRAS" and "VENTAS"): the names are the form names.
    /// </summary>
    public static class UNegocioEnum
    {
        public const string Clientes = nameof(Clientes);
        public const string RII = nameof(RII);
    }
}
