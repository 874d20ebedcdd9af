namespace QuataTia.DTOs.Tableros;

/// <summary>
/// Una rama del menú de tableros, tal como la devolvemos al diseñador para elegir a cuál
/// enviar un tablero que todavía no la tiene.
/// </summary>
public class TableroRamaDTO
{
    /// <summary>
    /// Code used to file the board under this branch. Etiqueta is the text shown for it.
    /// </summary>
    public string Codigo { get; set; } = string.Empty;
    public string Etiqueta { get; set; } = string.Empty;
}
