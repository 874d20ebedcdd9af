using QuataTia.DTOs.Faenas.Comunes;
using SabioDbContext;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Servicio de consulta para la matriz `FAENA_DIAS_ENTREGA` (que mapea día de
    /// faena + presentación a días de producción fabril + días de entrega).
    /// Encapsula la lectura de datos y el chequeo de existencia de la tabla.
    /// </summary>
    public interface IFaenasDiasEntregaService
    {
        /// <summary>
        /// Lista activa de la matriz (Activo = '1').
        /// Si la tabla no existe todavía, devuelve una lista vacía
        /// (equivalente a que `TestTable()` retorne falso en VFP).
        /// </summary>
        Task<List<FaenaDiaEntregaDTO>> ObtenerMatrizAsync(SabioDbContext.SabioDbContext db);

        /// <summary>
        /// Resuelve la fila aplicable a un par (día, presentación):
        /// match exacto por <c>PRESENTACION</c>, fila comodín si existe; fallback
        /// conservador a zeros si no hay coincidencia.
        /// </summary>
        FaenaDiaEntregaDTO Resolver(
            IReadOnlyList<FaenaDiaEntregaDTO> matriz,
            short diaFaena,
            string presentacion);
    }
}
