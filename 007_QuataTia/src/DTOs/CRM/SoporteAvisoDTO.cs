/*
 * Notice sent from a machine: HardId, Maquina, Nombre and Version default to empty, while Cuit and
 * RustDeskId are nullable and stay null when not supplied; Instalacion is a plain flag defaulting
 * to false.
 */
namespace QuataTia.DTOs.CRM;

public class SoporteAvisoDTO
{
    public string? Cuit { get; set; }
    public string HardId { get; set; } = string.Empty;
    public bool Instalacion { get; set; }
    public string Maquina { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? RustDeskId { get; set; }
    public string Version { get; set; } = string.Empty;
}
