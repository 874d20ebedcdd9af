namespace QuataTia.DTOs.CRM;

/// <summary>
/// Cuenta de una relación del CRM: su clave (<see cref="Id"/>) y, si es una de <c>Cuentas</c>,
/// su número interno.
/// </summary>
public class CrmCuenta
{
    public string Id { get; set; } = string.Empty;

    public int? Numint { get; set; }
}
