/*
 * Extends ResponseModelDTO with the created account, its NumInt, nullable number and name, plus
 * NumIntExistente and NombreExistente for an account that already exists; Cuenta starts null.
 */
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaAltaRapidaResponseDTO : ResponseModelDTO
{
    public CuentaClienteDTO Cuenta { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string NombreExistente { get; set; } = string.Empty;
    public int NumInt { get; set; }
    public int? NumIntExistente { get; set; }
    public int? Numero { get; set; }
}
