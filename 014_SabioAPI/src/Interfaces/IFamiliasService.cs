using Comunes.Models.Stock;

namespace SabioAPI.Interfaces;

/// <summary>
/// Contract for article family queries.
/// </summary>
public interface IFamiliasService
{
    /// <summary>
    /// Consulta todos los tipos de familia disponibles
    /// </summary>
    /// <returns>Lista de tipos de familia</returns>
    Task<List<Tipo_Familia>> ConsultarTipoFamiliasAsync();

    /// <summary>
    /// Consulta las aplicaciones (familias) asociadas a un artículo específico
    /// </summary>
    /// <param name="codArt">Código del artículo</param>
    /// <returns>Lista de aplicaciones del artículo</returns>
    Task<List<AplicacionXArticulo>> ConsultarAplicacionesXArticuloAsync(string codArt);

    /// <summary>
    /// Consulta las familias asociadas a un artículo por su código y tipo de familia
    /// </summary>
    /// <param name="codArt">Código del artículo</param>
    /// <param name="tipoFamilia">ID del tipo de familia</param>
    /// <param name="depo">Código del depósito</param>
    /// <returns>Lista de familias del artículo filtradas por tipo</returns>
    Task<List<FamiliaXTipoXArticulo>> ConsultarFamiliasXTipoXArticuloAsync(string codArt, string tipoFamilia, string depo = "1");
}
