/*
 * Edit request with a NuevoTitulo plus a nullable Archivo and NumeroMarca, each null when not
 * sent.
 */
namespace QuataTia.DTOs.CatalogosWeb;

public class EditarCatalogoWebRequestDTO
{
    public string? Archivo { get; set; }
    public string NuevoTitulo { get; set; } = string.Empty;
    public int? NumeroMarca { get; set; }
}
