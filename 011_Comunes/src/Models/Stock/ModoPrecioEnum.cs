namespace Comunes.Models.Stock
{
    /// <summary>
    /// Cómo se obtuvo el precio de una unidad del catálogo.
    /// Ninguna fuente del árbol da los números: se tomaron los siguientes libres desde 0.
    /// </summary>
    public enum ModoPrecioEnum
    {
        Lista = 0,
        Descuento = 1,
        Especial = 2
    }
}
