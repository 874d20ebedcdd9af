/*
 * Describes one line through string fields such as Numero, Estado, Modo, Rol and Tope, the count
 * CharlasMes, the decimal amounts IaUsdMes and NumeroUsdMes, and a nullable UltimoMensaje; every
 * string starts empty, so UltimoMensaje is the only member that can be null.
 */
namespace QuataTia.DTOs.WhatsAppIA;

public class WiaEquipoLineaDTO
{
    public string Calidad { get; set; } = string.Empty;
    public int CharlasMes { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string EstadoNombre { get; set; } = string.Empty;
    public decimal IaUsdMes { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Modo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public decimal NumeroUsdMes { get; set; }
    public string Pais { get; set; } = string.Empty;
    public string Rol { get; set; } = string.Empty;
    public string Tope { get; set; } = string.Empty;
    public DateTime? UltimoMensaje { get; set; }
}
