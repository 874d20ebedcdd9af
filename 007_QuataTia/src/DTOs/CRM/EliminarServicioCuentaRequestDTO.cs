/*
 * Request carrying Cuenta, Sucursal, Nroser and a Nombre; the numbers default to 0 and Nombre
 * defaults to empty.
 */
namespace QuataTia.DTOs.CRM;

public class EliminarServicioCuentaRequestDTO
{
    public int Cuenta { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Nroser { get; set; }
    public int Sucursal { get; set; }
}
