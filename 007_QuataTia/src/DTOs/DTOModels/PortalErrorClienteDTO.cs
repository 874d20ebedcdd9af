/*
 * Carries a client-side error report as six string fields, each defaulting to an empty string so
 * none is null unless explicitly assigned.
 */
namespace QuataTia.DTOs.DTOModels;

public class PortalErrorClienteDTO
{
    public string Contexto { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string Origen { get; set; } = string.Empty;
    public string Pantalla { get; set; } = string.Empty;
    public string Pila { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
}
