/*
 * Editable attribute row for an article. It holds identity and rubro data, grouping markers,
 * control type in several forms, choice lists and the current value in several forms. Every text
 * starts empty and every list starts non-null.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMAtributoEdicionDTO
{
    public string ArticuloCodigo { get; set; } = string.Empty;
    public int Atributo { get; set; }
    public string CodAtri { get; set; } = string.Empty;
    public string CodRenglon { get; set; } = string.Empty;
    /// <summary>
    /// CodValorActual and ValorActual are decimals, Valor is a string, and ValorAtributoCodigo is a
    /// short with a string twin. These are separate fields, so changing one does not update the
    /// others.
    /// </summary>
    public decimal CodValorActual { get; set; }
    public string CodigoGrupo { get; set; } = string.Empty;
    /// <summary>
    /// Decimales is a string, not a number, so it must be parsed before use as a count.
    /// </summary>
    public string Decimales { get; set; } = string.Empty;
    public string Descri2 { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public bool Eliminado { get; set; }
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Fecha and Fecha_hora_Alta are non-nullable, so an unset value is default(DateTime).
    /// </summary>
    public DateTime Fecha_hora_Alta { get; set; }
    public string IniciaGrupo { get; set; } = string.Empty;
    public bool Multiple { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string NombreAtributo { get; set; } = string.Empty;
    public int Numero { get; set; }
    public bool Obligatorio { get; set; }
    /// <summary>
    /// Obsolmedorn, ObsolmedornGrupo and Obsolmedornes are three independent strings, each starting
    /// empty.
    /// </summary>
    public string Obsolmedorn { get; set; } = string.Empty;
    public string ObsolmedornGrupo { get; set; } = string.Empty;
    public string Obsolmedornes { get; set; } = string.Empty;
    public int Opcion { get; set; }
    /// <summary>
    /// Opciones starts as an empty list, and so does Sugerencias below. SugerenciasUsadas, by
    /// contrast, is a single string.
    /// </summary>
    public List<ArticuloABMOpcionDTO> Opciones { get; set; } = new();
    public int Orden { get; set; }
    public int Rubro { get; set; }
    public string Subrub { get; set; } = string.Empty;
    public List<string> Sugerencias { get; set; } = new();
    public string SugerenciasUsadas { get; set; } = string.Empty;
    public string TerminaGrupo { get; set; } = string.Empty;
    public bool TieneValor { get; set; }
    public string Tipo { get; set; } = string.Empty;
    /// <summary>
    /// Tipo12 and Tipo14 are plain booleans. Nothing here ties them to TipoCtrl (int) or
    /// TipoControl (short), which are separate fields.
    /// </summary>
    public bool Tipo12 { get; set; }
    public bool Tipo14 { get; set; }
    public int TipoAtributoCodigo { get; set; }
    public short TipoControl { get; set; }
    public string TipoControlDesc { get; set; } = string.Empty;
    public int TipoCtrl { get; set; }
    public string TipoDescri { get; set; } = string.Empty;
    public string TipoDominio { get; set; } = string.Empty;
    public bool TipoGrupo { get; set; }
    public string TipoInput { get; set; } = string.Empty;
    public string Unidad { get; set; } = string.Empty;
    /// <summary>
    /// UsadoEnLista and UsadoEnTabla are independent flags, so both can be true at once.
    /// </summary>
    public bool UsadoEnLista { get; set; }
    public bool UsadoEnTabla { get; set; }
    public int Usuario { get; set; }
    public string Valor { get; set; } = string.Empty;
    public decimal ValorActual { get; set; }
    public short ValorAtributoCodigo { get; set; }
    public string ValorAtributoCodigoString { get; set; } = string.Empty;
}
