using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tableros;

/// <summary>
/// El listado del repositorio: los tableros dados de alta con su estado (sin página ni
/// visuales, eso se trae al entrar a cada uno).
/// </summary>
public class TablerosDisenoListaDTO : ResponseModelDTO
{
    /// <summary>
    /// Only summaries. Pages and visuals are loaded when a board is opened.
    /// </summary>
    public List<TableroResumenDTO> Tableros { get; set; } = new();
    /// <summary>
    /// Cuántos tableros siguen andando sobre el formato viejo. Si hay alguno, el listado
    /// se lo ofrece a quien entra para que elija cuándo hacerlo, sin convertirlos solo al
    /// abrir la lista.
    /// </summary>
    public int DashboardsSinMigrar { get; set; }
}
