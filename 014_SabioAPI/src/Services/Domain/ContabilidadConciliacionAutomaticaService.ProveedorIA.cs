/*
 * Immutable options record holding a period flag, an optional start date and an optional progress
 * reporter.
 */
using System.Security.Cryptography;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Every parameter has a default, so calling the constructor with no arguments is valid.
    /// </summary>
    public sealed record ConciliacionIAOpciones(
        bool SoloPeriodo = false,
        DateTime? PeriodoDesde = null,
        IProgress<ConciliacionIAProgresoDTO>? Progreso = null);
}
