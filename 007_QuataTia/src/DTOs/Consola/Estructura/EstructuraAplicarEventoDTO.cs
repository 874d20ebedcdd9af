/*
 * Progress record carrying an Indice out of Total, Exitosos and Fallidos counts, the Objeto with
 * its Ok and Error, a DurationMs, a Categoria and a Fin flag. Hora is a string, not a DateTime.
 */
namespace QuataTia.DTOs.Consola.Estructura;

public class EstructuraAplicarEventoDTO
{
    public EstructuraCategoria Categoria { get; set; }
    public long DurationMs { get; set; }
    public string Error { get; set; } = string.Empty;
    public int Exitosos { get; set; }
    public int Fallidos { get; set; }
    public bool Fin { get; set; }
    public string Hora { get; set; } = string.Empty;
    public int Indice { get; set; }
    public string Objeto { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public int Total { get; set; }
}
