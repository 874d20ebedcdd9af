/*
 * One chart-of-accounts entry for the account form's lookup lists: two codes, name, rubro with its
 * description, currency code and description, RecPag, AfecVta, Otros, CajBan and Fondo values, and
 * a CPP equivalent account with its name. Every field is a string that starts empty.
 */
namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMPlanCuentaLookupItemDTO
{
    public string Codigo { get; set; } = string.Empty;
    /// <summary>
    /// Cod is a separate field from Codigo; both are strings.
    /// </summary>
    public string Cod { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Rubro { get; set; } = string.Empty;
    public string MonedaCod { get; set; } = string.Empty;
    public string RecPag { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    public string AfecVta { get; set; } = string.Empty;
    public string Otros { get; set; } = string.Empty;
    public string CajBan { get; set; } = string.Empty;
    public string Fondo { get; set; } = string.Empty;
    public string EquivalenteCPP { get; set; } = string.Empty;
    public string NombreCuentaCPP { get; set; } = string.Empty;
    public string MonedaDescri { get; set; } = string.Empty;
    public string RubDescri { get; set; } = string.Empty;
}
