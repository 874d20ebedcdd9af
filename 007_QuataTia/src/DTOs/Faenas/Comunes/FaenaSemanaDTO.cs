/*
 * Describes one week by Anio and Semana, with its FechaDesde–FechaHasta range, the DiasFaena as
 * shorts, an Estado and a FechaCierre.
 */
namespace QuataTia.DTOs.Faenas.Comunes;

public class FaenaSemanaDTO
{
    public short Anio { get; set; }
    public List<short> DiasFaena { get; set; } = new();
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a week may have no FechaCierre.
    /// </summary>
    public DateTime? FechaCierre { get; set; }
    public DateTime FechaDesde { get; set; }
    public DateTime FechaHasta { get; set; }
    public int Numero { get; set; }
    public string Obsolmedornes { get; set; } = string.Empty;
    public short Semana { get; set; }
}
