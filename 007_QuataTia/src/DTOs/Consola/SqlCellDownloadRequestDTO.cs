namespace QuataTia.DTOs.Consola;

/// <summary>Pedido de descarga de una celda BLOB que la consola dejó guardada, por su token.</summary>
public class SqlCellDownloadRequestDTO
{
    public string Token { get; set; } = string.Empty;
}
