namespace QuataTia.Filters.CRM;

/// <summary>
/// Una página de resultados de una búsqueda del CRM: las filas de la página y el total de la búsqueda.
/// </summary>
public class CrmPaginado<T>
{
    public List<T> Items { get; set; } = new();
    public long Total { get; set; }
}
