/*
 * Request keyed by Cuenta and Numero; Estado and Test are nullable bools, so each can be left
 * unset, which is distinct from false.
 */
namespace QuataTia.DTOs.CRM;

public class ModificarSucursalRequestDTO
{
    public int Cuenta { get; set; }
    public bool? Estado { get; set; }
    public int Numero { get; set; }
    public bool? Test { get; set; }
}
