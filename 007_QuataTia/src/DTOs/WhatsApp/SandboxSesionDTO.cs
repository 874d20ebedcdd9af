/*
 * Plain session record with nullable activation and expiry times, and string Id, Estado and
 * Telefono that default to empty.
 */
namespace QuataTia.DTOs.WhatsApp;

public class SandboxSesionDTO
{
    public DateTime? ActivadaEn { get; set; }
    public string Estado { get; set; } = string.Empty;
    public DateTime? ExpiraEn { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
}
