/*
 * Extends ResponseModelDTO with the registrations found for a DNI, the strings tried in Probados,
 * and a message.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaAltaRapidaDniDTO : ResponseModelDTO
{
    public List<CuentaABMInscripcionAfipDTO> Encontrados { get; set; } = new();
    public string Mensaje { get; set; } = string.Empty;
    public List<string> Probados { get; set; } = new();
}
