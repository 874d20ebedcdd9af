namespace QuataTia.DTOs.Cubos;

public class CuboProbarDTO
{
    public List<object> Columnas { get; set; } = new();
    public string ErrorSql { get; set; } = string.Empty;
    public List<List<string>> Filas { get; set; } = new();
    public long MsPrimeraFila { get; set; }
    public long MsTotal { get; set; }
    public string Plan { get; set; } = string.Empty;
    public List<CuboRevisionDTO> Revisiones { get; set; } = new();
    public bool Success { get; set; }
    public bool Truncado { get; set; }
}
