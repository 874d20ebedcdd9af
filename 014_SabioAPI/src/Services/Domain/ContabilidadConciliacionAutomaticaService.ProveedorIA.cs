using System.Security.Cryptography;
using QuataTia.DTOs.AgenteIA;
using QuataTia.DTOs.Tesoreria;
using QuataTia.Enumeradores;
using QuataTia.Interfaces.Business.AgenteIA;
using QuataTia.Interfaces.Business.Tesoreria;
using SabioAPI.Services.Domain.Logging;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Options for an AI-assisted automatic reconciliation run; all parameters default, so a bare
    /// instance means unrestricted, with no progress reporting.
    /// </summary>
    public sealed record ConciliacionIAOpciones(
        bool SoloPeriodo = false,
        DateTime? PeriodoDesde = null,
        IProgress<ConciliacionIAProgresoDTO>? Progreso = null);
}
