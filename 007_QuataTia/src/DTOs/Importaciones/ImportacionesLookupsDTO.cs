namespace QuataTia.DTOs.Importaciones;

public class ImportacionesLookupsDTO
{
    public string Archivos { get; set; } = string.Empty;
    public string Tablas { get; set; } = string.Empty;
    public string VarTipos { get; set; } = string.Empty;
}
