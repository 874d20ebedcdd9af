namespace Comunes
{
    /// <summary>
    /// Tipo de archivo de una salida de exportacion (DETEXPORTACIONES.TIPO).
    /// </summary>
    public enum TiposDeArchivo
    {
        TxtAnchoFijo = 1,
        Csv = 2
    }
}
