/*
 * Groups a list of WiaEquipoLineaDTO entries, initialised empty, with name fields, PerfilZernio
 * and two flags, FuncionPrendida and TieneIa, that default to false.
 */
namespace QuataTia.DTOs.WhatsAppIA;

public class WiaEquipoEmpresaDTO
{
    public string Alias { get; set; } = string.Empty;
    public bool FuncionPrendida { get; set; }
    public List<WiaEquipoLineaDTO> Lineas { get; set; } = new();
    public string Nombre { get; set; } = string.Empty;
    public string PerfilZernio { get; set; } = string.Empty;
    public bool TieneIa { get; set; }
}
