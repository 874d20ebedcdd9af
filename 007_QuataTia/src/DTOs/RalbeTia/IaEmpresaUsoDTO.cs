namespace QuataTia.DTOs.RalbeTia;

using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;

/// <summary>
/// Monthly AI usage of the company, with a breakdown per user.
/// </summary>
public class IaEmpresaUsoDTO : ResponseModelDTO
{
    public string Mes { get; set; } = string.Empty;

    /// <summary>
    /// Date the monthly cap renews.
    /// </summary>
    public DateTime SeRenueva { get; set; }

    public bool TieneCupo { get; set; }

    /// <summary>
    /// Porcentaje consumido del tope.
    /// </summary>
    public double? CupoUsado { get; set; }

    /// <summary>
    /// Projected use for the whole month, on the same scale as CupoUsado; null when it can't be
    /// estimated.
    /// </summary>
    public double? Proyeccion { get; set; }

    /// <summary>
    /// Cuánto figura para el grupo todos. Null cuando el grupo todos no tiene cupo.
    /// </summary>
    public decimal? TodosPorcentaje { get; set; }

    public decimal? TodosDeSabio { get; set; }

    /// <summary>El formato del número.</summary>
    public string TodosModo { get; set; } = "sabio";

    public int Consultas { get; set; }

    /// <summary>
    /// One value per day of the month.
    /// </summary>
    public List<double> PorDia { get; set; } = new();

    public List<IaEmpresaUsuarioDTO> Usuarios { get; set; } = new();

    public int ConsultasMail { get; set; }

    public double UsoTienda { get; set; }
}

public class IaEmpresaUsuarioDTO
{
    public short Numero { get; set; }

    public string Login { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public string Grupos { get; set; } = string.Empty;

    public bool EsSupervisor { get; set; }

    public bool PuedeUsarSelrovik { get; set; }

    /// <summary>
    /// The user's own cap, null when there is none; TopeModo tells how it is written.
    /// </summary>
    public decimal? TopePropio { get; set; }

    public decimal? TopePorcentaje { get; set; }

    public string TopeModo { get; set; } = "todos";

    /// <summary>
    /// Qué porcentaje del cupo usó este usuario en su mes.
    /// </summary>
    public double? UsoDelCupo { get; set; }

    /// <summary>
    /// Qué porcentaje de su tope alcanzó, en la forma en que su tope está escrito.
    /// </summary>
    public double? UsoDeSuTope { get; set; }

    /// <summary>
    /// Share of the company's total use that belongs to this user.
    /// </summary>
    public double Participacion { get; set; }

    public int Consultas { get; set; }

    public int ConsultasMail { get; set; }

    /// <summary>Null cuando todavía no usó nada.</summary>
    public DateTimeOffset? Ultima { get; set; }

    public List<double> PorDia { get; set; } = new();
}
