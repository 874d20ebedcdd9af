using Comunes.Models.AtributosArticulos;

namespace SabioAPI.Services;

/// <summary>
/// Servicio de atributos de artículos. Expone lecturas ya armadas listas para ser
/// consumidas por el cliente web/móvil Selrovik, replicando el armado que hace el legacy
/// para sus propias pantallas. El DAO sigue siendo el integrador directo de SQL.
/// </summary>
public interface IAtributosService
{
    /// <summary>
    /// Atributos de un artículo armados para Selrovik: agrupa los resultados del DAO por
    /// nroatr como hace el legacy, traduciendo cada fila al formato de gestión/selección.
    /// <para>
    /// El campo <c>permiteOtraMarca</c> viene calculado con las reglas del legacy:
    /// siempre, si el número tiene alcance completo; o, con alcance parcial (cuyas
    /// marcas con precio son las que mostró el app), cuando opera como búsqueda (se
    /// aceptan marcas no listadas) o como excepción (su única selección no tiene
    /// precio). El alcance del AID no incide: WAGA no resuelve atributos EXP.
    /// Los números cuyo alcance/selección no pueden resolverse se omiten del resultado.
    /// </para>
    /// </summary>
    /// <param name="codart">Código del artículo. Requerido.</param>
    /// <param name="excluirNumerosAtributo">
    /// Números de atributo a excluir (ej. los ya consumidos por un descuento en cascada).
    /// Los valores fuera de 1..50 se ignoran en silencio.
    /// </param>
    Task<List<AtributosXArticuloModel>> ObtenerAtributosXArticuloWebAsync(
        string codart,
        IReadOnlyList<int>? excluirNumerosAtributo = null);
}
