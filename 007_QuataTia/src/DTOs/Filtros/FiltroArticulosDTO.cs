/*
 * Holds the filter set for an article search, in which a nullable member left null means that
 * criterion is unset.
 */
namespace QuataTia.DTOs.Filtros;

public class FiltroArticulosDTO
{
    public string? CODI { get; set; }
    public string? DESCRI { get; set; }
    public short? RUBR { get; set; }
    public short? SUBR { get; set; }
    public short? MARC { get; set; }
    public short? MODE { get; set; }
    public DateTime? FECH { get; set; }
    public List<short>? DEPOSITOS { get; set; }
    public int? PROV { get; set; }
    public short? VALU { get; set; }
    public short? MONE { get; set; }
    public short? NLIS { get; set; }
    /// <summary>
    /// ESLIQUI, SOLODES and NOVEDADES start at 0 instead of null, so they carry a value even when
    /// the client omits them.
    /// </summary>
    public short? ESLIQUI { get; set; } = 0;
    public short? SOLODES { get; set; } = 0;
    public short? NOVEDADES { get; set; } = 0;
    public short TDESCUE { get; set; }
    public short PERVTA { get; set; }
    public short NOMUELIS { get; set; }
    public short V_MSTK { get; set; }
    public int CLI_DTOS { get; set; }
    public short TPRODUC { get; set; }
    /// <summary>
    /// TIENEIMG and NUEVAIMG default to 2, while the other non-nullable shorts default to 0; keep
    /// those defaults if callers rely on an omitted value meaning 2.
    /// </summary>
    public short TIENEIMG { get; set; } = 2;
    public int SOLOAPTOWEB { get; set; }
    public bool INCLUIR_NOWEB { get; set; }
    public bool ES_COMPRAS { get; set; }
    public short NUEVAIMG { get; set; } = 2;
    public int AUBICAR { get; set; }
    public List<string>? CODARTS { get; set; }
    public int? ATRIB_NUM { get; set; }
    public int? ATRIB_OPCION { get; set; }
    public string? ETIQUETA { get; set; }
}
