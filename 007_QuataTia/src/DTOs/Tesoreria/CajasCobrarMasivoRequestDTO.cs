namespace QuataTia.DTOs.Tesoreria;

public class CajasCobrarMasivoRequestDTO
{
    public List<object> Asientos { get; set; } = new();
    public string ComproREC { get; set; } = string.Empty;
    public string ComproREP { get; set; } = string.Empty;
    public string Filtros { get; set; } = string.Empty;
    public List<object> Items { get; set; } = new();
    public string LoadID { get; set; } = string.Empty;
    public int NroTurno { get; set; }
    public string Operacion { get; set; } = string.Empty;
    public List<object> PagosCtaCteAnticipo { get; set; } = new();
}
