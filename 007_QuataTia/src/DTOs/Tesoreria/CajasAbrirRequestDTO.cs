/*
 * Names the cash register and the user number for opening a register.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasAbrirRequestDTO
{
    public short NroCaja { get; set; }
    public short NroUsuario { get; set; }
}
