namespace QuataTia.DTOs.Consola;

// Un BLOB que no viajó en la grilla: el token para pedirlo aparte, su celda y su tamaño.
public class SqlBlobTokenDTO
{
    public string Token { get; set; } = string.Empty;
    public int RowIndex { get; set; }
    public int ColumnIndex { get; set; }
    public long ByteLength { get; set; }
}
