/*
 * Request linking a contact to a company by their numint values, with the ChatId, Telefono, the
 * contact's name and a NombreNuevaCuenta; numbers default to 0 and strings to empty.
 */
namespace QuataTia.DTOs.CRM;

public class VincularContactoEmpresaRequestDTO
{
    public string ChatId { get; set; } = string.Empty;
    public int ContactoNumint { get; set; }
    public int EmpresaNumint { get; set; }
    public string NombreContacto { get; set; } = string.Empty;
    public string NombreNuevaCuenta { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
}
