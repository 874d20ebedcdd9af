/*
 * General data of one article, nested as ArticuloABMDetalleDTO.DatosGenerales. It mixes upper-case
 * columns kept as strings, resolved display names such as MarcaNombre and RubroNombre, and typed
 * flags and quantities. Every string and both accessory lists start non-null, so a reader can
 * print or enumerate them without null checks. Only the pack counts, CantidadPorPresentacion and
 * the two warranty fields are nullable.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMDatosGeneralesDTO
{
    public string ACTIVO { get; set; } = string.Empty;
    /// <summary>
    /// The two accessory lists share ArticuloABMAccesorioDTO but are separate instances, so adding
    /// to one never changes the other.
    /// </summary>
    public List<ArticuloABMAccesorioDTO> AccesorioEspecifico { get; set; } = new();
    public List<ArticuloABMAccesorioDTO> AccesorioGenerico { get; set; } = new();
    public string CODART { get; set; } = string.Empty;
    public string CODBARRA { get; set; } = string.Empty;
    public string COMENTA { get; set; } = string.Empty;
    public decimal COSTO { get; set; }
    public string CUSTOMER { get; set; } = string.Empty;
    public bool CalculaCantidad { get; set; }
    /// <summary>
    /// Pack data comes as three numbered pairs, CantidadPackN with CodigoPackN; a count can be null
    /// while its code is still an empty string, so check each half on its own.
    /// </summary>
    public int? CantidadPack1 { get; set; }
    public int? CantidadPack2 { get; set; }
    public int? CantidadPack3 { get; set; }
    public decimal? CantidadPorPresentacion { get; set; }
    public string CodigoPack1 { get; set; } = string.Empty;
    public string CodigoPack2 { get; set; } = string.Empty;
    public string CodigoPack3 { get; set; } = string.Empty;
    public string CodigoProveedor { get; set; } = string.Empty;
    public bool ConLoteVencimiento { get; set; }
    public bool ConNumeroSerie { get; set; }
    public string DESART { get; set; } = string.Empty;
    public bool ESPADRE { get; set; }
    public bool EsCompuesto { get; set; }
    /// <summary>
    /// Warranty months are nullable shorts, so an unset value reads as null rather than 0.
    /// </summary>
    public short? GarantiaClienteMeses { get; set; }
    public short? GarantiaProveedorMeses { get; set; }
    public string ID_PVTA { get; set; } = string.Empty;
    public string INACTI { get; set; } = string.Empty;
    public string ITEM { get; set; } = string.Empty;
    public string MARCA { get; set; } = string.Empty;
    public string MULT_PUB_NOVEDAD { get; set; } = string.Empty;
    public string MULT_PUB_PROM { get; set; } = string.Empty;
    public string MarcaNombre { get; set; } = string.Empty;
    public string ModeloNombre { get; set; } = string.Empty;
    public bool MueveStock { get; set; }
    public string NEW { get; set; } = string.Empty;
    public string NOMBRE1 { get; set; } = string.Empty;
    public string NUMERO_MARCA { get; set; } = string.Empty;
    public string OFERTA { get; set; } = string.Empty;
    public string Obsolmedornes { get; set; } = string.Empty;
    public bool OcultaEnLista { get; set; }
    public string PERFORMANCE { get; set; } = string.Empty;
    public string PerfilNombre { get; set; } = string.Empty;
    public string PresentacionNombre { get; set; } = string.Empty;
    public string RubroNombre { get; set; } = string.Empty;
    public string SubrubroNombre { get; set; } = string.Empty;
    public decimal TASAIVA { get; set; }
    public string TipoProductoNombre { get; set; } = string.Empty;
    public string U_USRALT { get; set; } = string.Empty;
    public string UbicacionNombre { get; set; } = string.Empty;
    public string UnidadMedidaNombre { get; set; } = string.Empty;
    public string VISIBILIDAD { get; set; } = string.Empty;
}
