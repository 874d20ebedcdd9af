/*
 * Filters for a listing. Bloqueados, Supervisores and SinActividadMeses are nullable, so null can
 * be told apart from false or zero, while Tope is a plain short that defaults to 0.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioListarRequestDTO
{
    public bool? Bloqueados { get; set; }
    public bool Duplicados { get; set; }
    public bool IncluirSoporteYTienda { get; set; }
    public short? SinActividadMeses { get; set; }
    public bool SinClave { get; set; }
    public bool SinGrupos { get; set; }
    public bool? Supervisores { get; set; }
    public short Tope { get; set; }
}
