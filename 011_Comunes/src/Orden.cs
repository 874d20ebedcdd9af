namespace Comunes
{
    /// <summary>
    /// Textos ocultos (criterios de orden de las consultas), que leen: 009_BEStock/src/BEStock.10.cs, 009_BEStock/src/BEStock.2.cs, 009_BEStock/src/BEStock.3.cs, 009_BEStock/src/BEStock.4.cs, 009_BEStock/src/BEStock.5.cs, 009_BEStock/src/BEStock.6.cs, 009_BEStock/src/BEStock.7.cs, 009_BEStock/src/BEStock.8.cs, 009_BEStock/src/BEStock.9.cs, 009_BEStock/src/BEStock.Metodos.cs, 009_BEStock/src/BEStock.cs, 009_BEStock/src/CustomMySqlHelper.cs, 009_BEStock/src/Param.cs, 009_BEStock/src/SqlXmlDao.cs, 009_BEStock/src/TipoValor.cs, 009_BEStock/src/Variables.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class Orden
    {
        public static readonly string OrdenDescripcion;
    }
}
