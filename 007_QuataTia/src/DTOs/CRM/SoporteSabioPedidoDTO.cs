/*
 * Request bundling the user's login, mail and name with the Empresa, Alias, Pantalla, Revision,
 * the Charla text and any attached Archivos. Titulo, Descripcion, Mensaje and Cuit are nullable
 * and stay null when omitted, whereas the other strings default to empty and Archivos defaults to
 * an empty list.
 */
namespace QuataTia.DTOs.CRM;

public class SoporteSabioPedidoDTO
{
    public string Alias { get; set; } = string.Empty;
    public List<SelrovikTicketArchivoNuevoDTO> Archivos { get; set; } = new();
    public string Charla { get; set; } = string.Empty;
    public string? Cuit { get; set; }
    public string? Descripcion { get; set; }
    public string Empresa { get; set; } = string.Empty;
    public string? Mensaje { get; set; }
    public string Pantalla { get; set; } = string.Empty;
    public string Revision { get; set; } = string.Empty;
    public string? Titulo { get; set; }
    public string UsuarioLogin { get; set; } = string.Empty;
    public string UsuarioMail { get; set; } = string.Empty;
    public string UsuarioNombre { get; set; } = string.Empty;
}
