namespace OfficeOpenXml
{
    /// <summary>
    /// Uso declarado de la biblioteca de Excel (BEImportacionesMasivas y la API lo fijan en Commercial antes de abrir un
    /// libro). EPPlus 4.5.3.3, la versión que usa el proyecto, no pide licencia, así que no lee este valor.
    /// </summary>
    public enum LicenseContext
    {
        NonCommercial,
        Commercial
    }
}
