/*
 * Holds a Bitacora string with Gastos and Ingresos lists, both starting empty.
 */
namespace QuataTia.DTOs.Contabilidad;

public class ResultadosDTO
{
    public string Bitacora { get; set; } = string.Empty;
    public List<ResultadosGastosDTO> Gastos { get; set; } = new();
    public List<ResultadosIngresosDTO> Ingresos { get; set; } = new();
}
