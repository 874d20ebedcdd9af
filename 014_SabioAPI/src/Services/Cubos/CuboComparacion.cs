/*
 * Immutable result holding compared measures plus Motivo, SinDiseno and progress.
 */
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Cubos
{
    public sealed record CuboComparacion(IReadOnlyList<CuboComparacionMedida> Medidas, string Motivo,
        bool SinDiseno, CuboProgresoDTO Progreso);
}
