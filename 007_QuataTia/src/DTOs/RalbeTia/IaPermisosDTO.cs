namespace QuataTia.DTOs.RalbeTia;

using QuataTia.DTOs.DTOModels;

/// <summary>
/// AI permissions as a grid of jobs (Oficios) against users and groups.
/// </summary>
public class IaPermisosDTO : ResponseModelDTO
{
    public List<IaOficioDTO> Oficios { get; set; } = new();

    public List<IaPermisosFilaDTO> Usuarios { get; set; } = new();

    public List<IaPermisosFilaDTO> Grupos { get; set; } = new();
}

/// <summary>
/// El cambio que manda la empresa: solo los renglones que se movieron.
/// </summary>
public class IaPermisosCambioDTO
{
    public List<IaPermisoCambioDTO> Usuarios { get; set; } = new();

    public List<IaPermisoCambioDTO> Grupos { get; set; } = new();
}

public class IaPermisoCambioDTO
{
    /// <summary>
    /// User or group number, depending on which list holds the row.
    /// </summary>
    public short Numero { get; set; }

    public string Codigo { get; set; } = string.Empty;

    /// <summary>
    /// Target state: true grants the permission named by Codigo, false takes it away.
    /// </summary>
    public bool Habili { get; set; }
}
