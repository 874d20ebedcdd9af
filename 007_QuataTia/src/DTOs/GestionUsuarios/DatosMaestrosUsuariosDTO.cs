/*
 * Bundles three lookup lists, AgentesXCli, Clientes and Idiomas, each starting empty.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class DatosMaestrosUsuariosDTO
{
    public List<ClienteAgenDTO> AgentesXCli { get; set; } = new();
    public List<CatClienteDTO> Clientes { get; set; } = new();
    public List<IdiomaDTO> Idiomas { get; set; } = new();
}
