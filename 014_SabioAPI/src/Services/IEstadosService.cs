namespace SabioAPI.Services
{
    /// <summary>
    /// Keys are group names and values are the grouped states, both plain strings.
    /// </summary>
    public interface IEstadosService
    {
        /// <summary>
        /// Obtiene los estados de tickets y productos de forma agrupada
        /// </summary>
        /// <returns>Diccionario con los estados agrupados</returns>
        Task<Dictionary<string, string>> ObtenerEstadosAsync();
    }
}
