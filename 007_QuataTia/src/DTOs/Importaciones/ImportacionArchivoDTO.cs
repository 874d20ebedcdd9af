/*
 * Holds a file definition. Concab is a required short, while Filacab and Filacom are nullable ints
 * that stay null when not given.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionArchivoDTO
{
    public short Concab { get; set; }
    public int? Filacab { get; set; }
    public int? Filacom { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string Path { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
}
