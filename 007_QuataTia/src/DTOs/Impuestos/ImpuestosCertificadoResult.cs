/*
 * Declares no members, so its instances carry no data.
 */
namespace QuataTia.DTOs.Impuestos;

public class ImpuestosCertificadoResult
{
}
