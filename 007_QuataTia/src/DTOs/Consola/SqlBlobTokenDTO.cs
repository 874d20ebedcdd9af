namespace QuataTia.DTOs.Consola;

/// <summary>
/// Un BLOB del resultado que no viaja en la fila: su token de descarga, la celda (fila y columna) y su tamaño.
/// </summary>
public class SqlBlobTokenDTO
{
    public string Token { get; set; } = string.Empty;
    public int RowIndex { get; set; }
    public int ColumnIndex { get; set; }
    public long ByteLength { get; set; }
}
