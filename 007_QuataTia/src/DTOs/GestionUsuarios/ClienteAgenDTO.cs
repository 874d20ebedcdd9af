/*
 * Pairs a Numero with a Nombre. DatosMaestrosUsuariosDTO lists this type under AgentesXCli.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class ClienteAgenDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
