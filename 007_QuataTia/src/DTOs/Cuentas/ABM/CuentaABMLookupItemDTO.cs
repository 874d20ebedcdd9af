/*
 * Generic lookup entry shared by several lists, with a code, a description, a number, a name and
 * an EsDeudor flag.
 */
namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMLookupItemDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public bool EsDeudor { get; set; }
}
