namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (consultas SQL), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproNoCon.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class ConstantesSQL
    {
        public static readonly string BuscarTransportesPorMovimiento;
        public static readonly string ConsultarArticulosCarrito;
        public static readonly string ConsultarArticulosCarritoPorCliente;
        public static readonly string SeaVacioWhere;
        public static readonly string eliminarArticulosDelCarritoPorCliente;
        public static readonly string eliminarArticulosDelCarritoPorClienteAndArticulo;
        public static readonly string existeArticuloEnCarrito;
    }
}
