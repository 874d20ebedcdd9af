/*
 * Paging and filter input for due dates: CodClie and Idefact are nullable so either can stay
 * unset, TiposCtacte may be null, and PageSize and Pagina are zero unless set.
 */
namespace QuataTia.DTOs.Contabilidad;

public class VencimientosFiltrosDTO
{
    public int? CodClie { get; set; }
    public int? Idefact { get; set; }
    public bool IncluirCero { get; set; }
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public List<string>? TiposCtacte { get; set; }
}
