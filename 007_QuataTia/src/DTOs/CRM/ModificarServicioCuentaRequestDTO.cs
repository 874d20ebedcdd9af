/*
 * Adds Cuenta, Sucursal, Nroser and Nombre to the members inherited from
 * ServicioCuentaEditableDTO, so one object carries these numbers along with whatever the base
 * class defines.
 */
namespace QuataTia.DTOs.CRM;

public class ModificarServicioCuentaRequestDTO : ServicioCuentaEditableDTO
{
    public int Cuenta { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Nroser { get; set; }
    public int Sucursal { get; set; }
}
