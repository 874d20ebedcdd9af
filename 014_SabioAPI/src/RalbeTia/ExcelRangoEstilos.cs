namespace OfficeOpenXml
{
    /// <summary>
    /// ExcelRangeBase.CopyStyles de EPPlus 5: copia los estilos de un rango sobre otro (repitiéndolos si el destino
    /// es más grande). EPPlus 4.5.3.3 no lo trae; se hace celda por celda con el StyleID, que vale dentro del libro.
    /// </summary>
    public static class ExcelRangoEstilos
    {
        public static void CopyStyles(this ExcelRangeBase origen, ExcelRangeBase destino)
        {
            int filas = origen.End.Row - origen.Start.Row + 1;
            int columnas = origen.End.Column - origen.Start.Column + 1;
            for (int f = destino.Start.Row; f <= destino.End.Row; f++)
                for (int c = destino.Start.Column; c <= destino.End.Column; c++)
                    destino.Worksheet.Cells[f, c].StyleID = origen.Worksheet.Cells[
                        origen.Start.Row + (f - destino.Start.Row) % filas,
                        origen.Start.Column + (c - destino.Start.Column) % columnas].StyleID;
        }
    }
}
