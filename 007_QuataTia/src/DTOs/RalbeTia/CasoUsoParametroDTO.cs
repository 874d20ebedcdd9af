/*
 * A positional record pairing Clave with Valor, so two instances holding equal strings compare
 * equal and produce equal hash codes.
 */
namespace QuataTia.DTOs.RalbeTia;

public record CasoUsoParametroDTO(string Clave, string Valor);
