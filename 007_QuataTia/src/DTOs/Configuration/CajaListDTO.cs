namespace QuataTia.DTOs.Configuration;

public class CajaListDTO
{
    public IEnumerable<object> Cuentas { get; set; }
    public string? Nombre { get; set; }
    public int Numero { get; set; }
    public bool TienePermiso { get; set; }
    public int Turnos { get; set; }
    public DateTime? UltimoTurno { get; set; }
    public short Unineg { get; set; }
    public string UninegNombre { get; set; } = string.Empty;
}
