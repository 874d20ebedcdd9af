namespace QuataTia.DTOs.CRM;

/// <summary>
/// Una fila de V_CRM_EQUIPOS (mismos nombres, se copia por nombre) con el escritorio remoto de
/// MelvaZa Soporte del equipo: su id, el nombre del soporte y cuándo avisó por última vez.
/// </summary>
public class VCrmEquipoViewDTO
{
    public int Numint { get; set; }
    public string? Nombre { get; set; }
    public string? Cuit { get; set; }
    public int? Nrosuc { get; set; }
    public string? Sucursal { get; set; }
    public short? Test { get; set; }
    public string? Id_Equipo { get; set; }
    public string? Descri_Equipo { get; set; }
    public short? Estado_Equipo { get; set; }
    public short? Interno { get; set; }
    public string? Nombre_Equipo { get; set; }
    public int Nroser { get; set; }
    public string? Servicio { get; set; }
    public int? Ultver { get; set; }
    public long? Cant7 { get; set; }
    public long? Cant30 { get; set; }
    public int? Nro_Estado { get; set; }
    public string? Estado_Comercial { get; set; }
    public string? Anydes { get; set; }
    public string? SoporteNombre { get; set; }
    public DateTime? EscritorioVisto { get; set; }
    public bool EscritorioEnLinea { get; set; }
}
