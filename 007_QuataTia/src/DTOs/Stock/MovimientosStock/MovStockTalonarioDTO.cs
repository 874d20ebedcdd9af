namespace QuataTia.DTOs.Stock.MovimientosStock;

/// <summary>
/// Talonario del tipo 'AJU' o 'TRA'.
/// </summary>
public class MovStockTalonarioDTO
{
    /// <summary>
    /// Booklet number sent back as Talonario when saving.
    /// </summary>
    public short Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Letra { get; set; } = string.Empty;
    public short PtoVta { get; set; }
    /// <summary>
    /// Whether this booklet prints. This is related to the print prompts in the save response.
    /// </summary>
    public bool Imprime { get; set; }
}
