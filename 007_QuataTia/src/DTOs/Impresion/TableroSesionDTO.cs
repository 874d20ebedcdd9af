/*
 * One board entry with the strings Codigo, Descri, Label and Parame, which default to empty, and a
 * NroExportacion number.
 */
namespace QuataTia.DTOs.Impresion;

public class TableroSesionDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int NroExportacion { get; set; }
    public string Parame { get; set; } = string.Empty;
}
