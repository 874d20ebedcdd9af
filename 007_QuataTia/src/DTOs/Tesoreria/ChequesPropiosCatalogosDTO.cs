namespace QuataTia.DTOs.Tesoreria;

public class ChequesPropiosCatalogosDTO
{
    public string Chequeras { get; set; } = string.Empty;
    public bool Estados { get; set; }
}
