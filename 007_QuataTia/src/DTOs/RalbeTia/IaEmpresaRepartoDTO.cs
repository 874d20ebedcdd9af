namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// Cómo se reparte la parte del cupo que el grupo todos tiene a su disposición.
/// </summary>
public class IaEmpresaRepartoDTO
{
    /// <summary>El número que se escriba en el campo.</summary>
    public decimal? TodosPorcentaje { get; set; }

    /// <summary>El formato del número.</summary>
    public string TodosModo { get; set; } = "sabio";

    /// <summary>
    /// Only the users that have a cap of their own.
    /// </summary>
    public List<IaEmpresaTopeDTO> Usuarios { get; set; } = new();
}

/// <summary>
/// El tope propio de un usuario de la empresa.
/// </summary>
public class IaEmpresaTopeDTO
{
    /// <summary>
    /// User number, a short, the same key used in IaEmpresaUsuarioDTO.
    /// </summary>
    public short Numero { get; set; }

    /// <summary>El número que se escriba en el campo.</summary>
    public decimal? Porcentaje { get; set; }

    /// <summary>El formato del porcentaje.</summary>
    public string Modo { get; set; } = "todos";
}
