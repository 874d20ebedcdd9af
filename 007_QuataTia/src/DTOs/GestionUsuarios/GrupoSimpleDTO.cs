/*
 * Pairs a Numero with a Nombre. MatrizUsuariosGruposDTO lists this type as Grupos.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class GrupoSimpleDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
