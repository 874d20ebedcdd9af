using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.ComprobantesCon;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de dominio para Percepciones (Ingresos Brutos, IVA, Ganancias).
    /// REPLICA EXACTAMENTE el algoritmo VFP de calcula_percepciones.prg (1012 líneas).
    /// Soporta REGIMEN2 (comprobantes antiguos) y REGIMEN3 (evolución con VPROVINC, RG947).
    /// </summary>
    public interface IPercepcionesService
    {
        /// <summary>
        /// Main calculation over the request alone. The overload below adds an external DbContext
        /// and voucher configuration, for use when the calculation must run on another context such
        /// as a branch.
        /// </summary>
        Task<CalcularPercepcionesResponse> CalcularAsync(CalcularPercepcionesRequest request);

        /// <summary>
        /// Overload para recálculo por/con transporte (L4252-4290 del VFP): calcula percepciones sobre
        /// la base A sin desgloces parciales, usando un DbContext externo (p. ej. contexto de sucursal).
        /// Tipo 0/1/2 del request se mapean a VCOD(27/22/29) + VPROVINC corregido con datos del transporte.
        /// </summary>
        Task<CalcularPercepcionesResponse> CalcularAsync(SabioDbContext.SabioDbContext db, CalcularPercepcionesRequest request, ComprobanteConfigDTO config);
    }
}
