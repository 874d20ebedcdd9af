/*
 * One selectable mail sender: its Id, address, display name and Proveedor string, plus an
 * EsEmpresa flag; every string is empty by default.
 */
namespace QuataTia.DTOs.Comprobantes;

public class ComprobanteMailRemitenteDTO
{
    public string Direccion { get; set; } = string.Empty;
    public bool EsEmpresa { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Proveedor { get; set; } = string.Empty;
}
