/*
 * One edit to a sheet, given by Clave and Version, with an optional Accion, Campo and Renglon and
 * the new Valor.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaHojaCambioRequest
{
    public string? Accion { get; set; }
    public string? Campo { get; set; }
    public string Clave { get; set; } = string.Empty;
    public int? Renglon { get; set; }
    public string Valor { get; set; } = string.Empty;
    public int Version { get; set; }
}
