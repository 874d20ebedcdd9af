/*
 * A plain data carrier with no logic of its own; its three non-nullable strings start empty
 * instead of null.
 */
namespace QuataTia.DTOs.CRM;

public class VEmpresaDTO
{
    public string Cuit { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string NomEst { get; set; } = string.Empty;
    public int NumEst { get; set; }
    public int CantEquip { get; set; }
    /// <summary>
    /// These two strings and the date below are nullable, so readers must allow a missing value.
    /// </summary>
    public string? MaxVer { get; set; }
    public string? MinVer { get; set; }
    public DateTime? UltFec { get; set; }
    public int AccSem { get; set; }
    public int AccMes { get; set; }
}
