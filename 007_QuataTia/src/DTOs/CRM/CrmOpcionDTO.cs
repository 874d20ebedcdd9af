namespace QuataTia.DTOs.CRM;

public class CrmOpcionDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public int? Tiporelacion { get; set; }
}
