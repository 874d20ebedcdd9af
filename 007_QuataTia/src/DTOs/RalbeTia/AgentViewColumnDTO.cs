namespace QuataTia.DTOs.RalbeTia;

/// <summary>Una columna de la tabla de un bloque sabio-view: su clave en las filas, su título y su formato.</summary>
public class AgentViewColumnDTO
{
    public string Key { get; set; } = string.Empty;
    public string? Label { get; set; }
    public string? Format { get; set; }
}
