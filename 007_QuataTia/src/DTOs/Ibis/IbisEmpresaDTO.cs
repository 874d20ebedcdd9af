/*
 * Holds Cuit, Domicilio and RazonSocial strings, each defaulting to empty.
 */
namespace QuataTia.DTOs.Ibis;

public class IbisEmpresaDTO
{
    public string Cuit { get; set; } = string.Empty;
    public string Domicilio { get; set; } = string.Empty;
    public string RazonSocial { get; set; } = string.Empty;
}
