/*
 * Records one log entry: Fecha, Origen, a Usuario number, a Resultado, and an Error with its
 * ErrorDetalle. All strings default to empty.
 */
namespace QuataTia.DTOs.Contabilidad;

public class ConsultaBitacoraDTO
{
    public string Error { get; set; } = string.Empty;
    public string ErrorDetalle { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Origen { get; set; } = string.Empty;
    public string Resultado { get; set; } = string.Empty;
    public int Usuario { get; set; }
}
