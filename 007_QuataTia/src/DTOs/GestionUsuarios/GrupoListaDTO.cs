/*
 * Holds one group row: Numero, Nombre and NombreLarga, an Activo flag, the MenusAsignados,
 * MfaRolStatsGrupo and MfaUsuariosEnGrupo integers, and the Mfa settings held as strings.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class GrupoListaDTO
{
    public bool Activo { get; set; }
    public string AppWeb { get; set; } = string.Empty;
    public string CostesAltaPresupuesto { get; set; } = string.Empty;
    public int MenusAsignados { get; set; }
    public string MfaAplicaApp { get; set; } = string.Empty;
    public string MfaAplicaPw { get; set; } = string.Empty;
    /// <summary>
    /// MfaFecha is a string rather than a DateTime, so this type neither parses nor validates it as
    /// a date.
    /// </summary>
    public string MfaFecha { get; set; } = string.Empty;
    public string MfaGracia { get; set; } = string.Empty;
    public string MfaRequerido { get; set; } = string.Empty;
    public int MfaRolStatsGrupo { get; set; }
    public int MfaUsuariosEnGrupo { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string NombreLarga { get; set; } = string.Empty;
    public int Numero { get; set; }
}
