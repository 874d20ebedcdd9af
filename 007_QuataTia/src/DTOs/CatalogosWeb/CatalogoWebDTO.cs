/*
 * One web catalog entry with file name, title, brand, download, cover and page URLs, last-modified
 * time and size as a long; NumeroMarca is nullable, so an entry can lack a brand number while
 * NombreMarca stays empty.
 */
namespace QuataTia.DTOs.CatalogosWeb;

public class CatalogoWebDTO
{
    public string Archivo { get; set; } = string.Empty;
    public string DescargaUrl { get; set; } = string.Empty;
    public DateTime Modificado { get; set; }
    public string NombreMarca { get; set; } = string.Empty;
    public int? NumeroMarca { get; set; }
    public string PortadaUrl { get; set; } = string.Empty;
    public long Tamano { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
