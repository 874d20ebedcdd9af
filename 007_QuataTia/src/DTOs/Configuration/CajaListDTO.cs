/*
 * List row pairing a caja Numero and Nombre with its Unineg and UninegNombre, account strings, a
 * turn count and a TienePermiso flag. UltimoTurno is null when unset and Cuentas starts empty.
 */
namespace QuataTia.DTOs.Configuration;

public class CajaListDTO
{
    public List<string> Cuentas { get; set; } = new();
    public string? Nombre { get; set; }
    public short Numero { get; set; }
    public bool TienePermiso { get; set; }
    public int Turnos { get; set; }
    public DateTime? UltimoTurno { get; set; }
    public short Unineg { get; set; }
    public string UninegNombre { get; set; } = string.Empty;
}
