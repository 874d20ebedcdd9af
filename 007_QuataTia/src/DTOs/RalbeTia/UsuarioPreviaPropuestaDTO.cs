/*
 * A preview proposal for one data alias, with its id, operator, session, revision number, applied
 * flag and the item lines as UsuarioPreviaItemVistaDTO.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioPreviaPropuestaDTO
{
    public string AliasDatos { get; set; } = string.Empty;
    public bool Aplicado { get; set; }
    public string Id { get; set; } = string.Empty;
    public List<UsuarioPreviaItemVistaDTO> Items { get; set; } = new();
    public string Operador { get; set; } = string.Empty;
    public int Revision { get; set; }
    public string SessionId { get; set; } = string.Empty;
}
