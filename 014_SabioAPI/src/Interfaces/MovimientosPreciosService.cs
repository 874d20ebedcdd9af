/*
 * Init-only data carriers for price movements. MovPreciosAlta is a header that owns lists of
 * per-article lines and attached files. MovPreciosDescarga returns a file's name, bytes and
 * content type. Values are fixed once an object is built.
 */
namespace SabioAPI.Interfaces;

public sealed class MovPreciosAlta
{
    public short Usuario { get; init; }
    public int? Importacion { get; init; }
    public short? Rubro { get; init; }
    public string? Campo { get; init; }
    public string? Proveedor { get; init; }
    public string? Pedido { get; init; }
    public string? Borrador { get; init; }
    /// <summary>
    /// Defaults to "LISTA" when the creator leaves it unset.
    /// </summary>
    public string Origen { get; init; } = "LISTA";
    /// <summary>
    /// Both lists default to empty rather than null, so they can be iterated without a null check.
    /// </summary>
    public List<MovPreciosLineaAlta> Lineas { get; init; } = [];
    public List<MovPreciosArchivoAlta> Archivos { get; init; } = [];
}

public sealed class MovPreciosLineaAlta
{
    /// <summary>
    /// The decimal pair and the text pair are all nullable, so a line can leave either pair unset.
    /// </summary>
    public decimal? Antes { get; init; }
    public decimal? Despues { get; init; }
    public string? TextoAnterior { get; init; }
    public string? TextoNuevo { get; init; }
    public string Articulo { get; init; } = "";
    public string Campo { get; init; } = "";
}

public sealed class MovPreciosArchivoAlta
{
    public string Nombre { get; init; } = "";
    public string Tipo { get; init; } = "EXCEL";
    public byte[] Contenido { get; init; } = [];
}

public sealed class MovPreciosDescarga
{
    public string Nombre { get; init; } = "";
    public byte[] Contenido { get; init; } = [];
    /// <summary>
    /// Defaults to the generic binary type.
    /// </summary>
    public string ContentType { get; init; } = "application/octet-stream";
}
