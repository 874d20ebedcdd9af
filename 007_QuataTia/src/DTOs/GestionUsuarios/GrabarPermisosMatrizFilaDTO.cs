/*
 * Holds one UsuNum with three short sequences of group ids. None has an initializer, so each is
 * null when omitted.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class GrabarPermisosMatrizFilaDTO
{
    public IEnumerable<short> GruposAceptados { get; set; }
    public IEnumerable<short> GruposLaSuma { get; set; }
    public IEnumerable<short> GruposRechazados { get; set; }
    public short UsuNum { get; set; }
}
