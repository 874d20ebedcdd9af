namespace QuataTia.DTOs.Tesoreria;

public class ChequesPropiosPermisosDTO
{
    public bool ContaPresu { get; set; }
    public string Modificar { get; set; } = string.Empty;
    public string Recuperar { get; set; } = string.Empty;
}
