/*
 * Pairs the group list with UsuarioMatrizFilaDTO rows. Both start empty.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class MatrizUsuariosGruposDTO
{
    public List<GrupoSimpleDTO> Grupos { get; set; } = new();
    public List<UsuarioMatrizFilaDTO> Items { get; set; } = new();
}
