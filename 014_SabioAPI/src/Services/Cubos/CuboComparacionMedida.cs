/*
 * One measure's name, format and nullable current and previous values.
 */
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Cubos
{
    public sealed record CuboComparacionMedida(string Nombre, string Formato, double? Actual, double? Anterior);
}
