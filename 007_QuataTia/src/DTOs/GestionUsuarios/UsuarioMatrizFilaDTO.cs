/*
 * Holds one user row. GruposIds holds shorts, while GrupoSimpleDTO.Numero is an int, and there is
 * also an EsAdminForzado flag.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class UsuarioMatrizFilaDTO
{
    public string Alias { get; set; } = string.Empty;
    public bool EsAdminForzado { get; set; }
    public List<short> GruposIds { get; set; } = new();
    public string Nombre { get; set; } = string.Empty;
    public short UsuNum { get; set; }
}
