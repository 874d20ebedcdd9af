/*
 * Declares four asynchronous queries that each return plain text; every call takes an alias, an
 * operadorSupervisor flag and a cancellation token, so callers must supply all three every time.
 */
namespace SabioAPI.Interfaces
{
    /// <summary>
    /// Consultas rápidas de seguridad en lenguaje natural (cruce de punteros + catálogos).
    /// </summary>
    public interface IAccesosIAService
    {
        /// <summary>
        /// The answer is about a single pair of quien and pantalla.
        /// </summary>
        Task<string> PorQueNoVeAsync(
            string alias,
            string quien,
            string pantalla,
            bool operadorSupervisor,
            CancellationToken ct);

        /// <summary>
        /// Compares two user identifiers, a and b.
        /// </summary>
        Task<string> CompararUsuariosAsync(
            string alias,
            string a,
            string b,
            bool operadorSupervisor,
            CancellationToken ct);

        Task<string> QuienTieneAsync(
            string alias,
            string pantalla,
            bool operadorSupervisor,
            CancellationToken ct);

        /// <summary>
        /// Takes an int count of dias together with quien; the interface sets no range for dias.
        /// </summary>
        Task<string> AuditoriaAsync(
            string alias,
            int dias,
            string quien,
            bool operadorSupervisor,
            CancellationToken ct);
    }
}
