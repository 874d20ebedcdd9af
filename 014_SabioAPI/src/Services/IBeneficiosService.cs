using Comunes.Models;

namespace SabioAPI.Services
{
    /// <summary>
    /// Interfaz para el servicio de beneficios por cuenta.
    /// Maneja las operaciones CRUD para beneficios por marca y rubro de artículos.
    /// </summary>
    public interface IBeneficiosService
    {
        /// <summary>
        /// Obtiene los beneficios por marca de una cuenta específica.
        /// </summary>
        /// <param name="cuenta">Número de cuenta del cliente</param>
        /// <returns>Lista de beneficios encontrados con descripciones completas</returns>
        Task<List<BeneficioXMarcaModel>> ObtenerBeneficiosXMarcaAsync(int cuenta);

        /// <summary>
        /// Obtiene los beneficios por rubro de una cuenta específica.
        /// </summary>
        /// <param name="cuenta">Número de cuenta del cliente</param>
        /// <returns>Lista de beneficios encontrados con descripciones completas</returns>
        Task<List<BeneficioXRubroModel>> ObtenerBeneficiosXRubroAsync(int cuenta);

        // CRUD para beneficios por marca:
        Task<bool> EliminarBeneficioXMarcaAsync(int idMarca, int cuenta);
        /// <summary>
        /// Each mutation reports success as a bool rather than throwing. Note that delete by brand
        /// takes (idMarca, cuenta).
        /// </summary>
        Task<bool> ModificarBeneficioXMarcaAsync(BeneficioXMarcaModel beneficio);
        Task<bool> AgregarBeneficioXMarcaAsync(BeneficioXMarcaModel beneficio);

        // CRUD para beneficios por rubro:
        Task<bool> ModificarBeneficioXRubroAsync(BeneficioXRubroModel beneficio);
        Task<bool> AgregarBeneficioXRubroAsync(BeneficioXRubroModel beneficio);
        /// <summary>
        /// The argument order here is (cuenta, idRubro), the reverse of
        /// EliminarBeneficioXMarcaAsync. Swapping them still compiles because both are int.
        /// </summary>
        Task<bool> EliminarBeneficioXRubroAsync(int cuenta, int idRubro);
    }
}
