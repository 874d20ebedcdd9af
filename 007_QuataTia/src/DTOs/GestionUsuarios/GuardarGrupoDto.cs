/*
 * Carries a subset of GrupoListaDTO's fields to save, plus four SetMfa flags. Numero is nullable,
 * so a request without it carries null.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class GuardarGrupoDto
{
    public bool Activo { get; set; }
    public string AppWeb { get; set; } = string.Empty;
    public string CostesAltaPresupuesto { get; set; } = string.Empty;
    public string MfaAplicaApp { get; set; } = string.Empty;
    public string MfaAplicaPw { get; set; } = string.Empty;
    public string MfaGracia { get; set; } = string.Empty;
    public string MfaRequerido { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string NombreLarga { get; set; } = string.Empty;
    public int? Numero { get; set; }
    /// <summary>
    /// Each Set flag is an independent bool that defaults to false; nothing in this type links it
    /// to the matching Mfa string.
    /// </summary>
    public bool SetMfaAplicaApp { get; set; }
    public bool SetMfaAplicaPw { get; set; }
    public bool SetMfaGracia { get; set; }
    public bool SetMfaRequerido { get; set; }
}
