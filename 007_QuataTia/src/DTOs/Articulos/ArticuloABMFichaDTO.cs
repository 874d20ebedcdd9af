/*
 * Editable card of one article, the shape that ArticuloABMGuardarRequestDTO.Ficha carries on save.
 * Next to its scalar columns it holds the child lists the editor works on: applications,
 * attributes, composition, families, price lists and suppliers, each created empty. Several
 * numeric fields are nullable here, so 0 and unset stay apart. ListasQuitadas holds only key
 * pairs, not full rows.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMFichaDTO
{
    public List<ArticuloABMAplicacionEdicionDTO> Aplicaciones { get; set; } = new();
    public List<ArticuloABMAtributoEdicionDTO> Atributos { get; set; } = new();
    public decimal Bonifi { get; set; }
    public bool Calcan { get; set; }
    public decimal? Cantid { get; set; }
    /// <summary>
    /// Pack counts and pack numbers come as three numbered pairs; the counts are nullable ints and
    /// the Nropack strings default to empty.
    /// </summary>
    public int? Cantxpack1 { get; set; }
    public int? Cantxpack2 { get; set; }
    public int? Cantxpack3 { get; set; }
    public string Codabr { get; set; } = string.Empty;
    public string Codafi { get; set; } = string.Empty;
    public string Codbar { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
    public string Codmtx { get; set; } = string.Empty;
    public string Codpro { get; set; } = string.Empty;
    public decimal? Comisi { get; set; }
    public List<ArticuloABMComponenteEdicionDTO> Composicion { get; set; } = new();
    public bool Conaut { get; set; }
    public bool Conlote { get; set; }
    public bool Conpic { get; set; }
    public bool Conser { get; set; }
    public decimal Cosrep { get; set; }
    public string Descri { get; set; } = string.Empty;
    public bool Escomp { get; set; }
    public bool Esliqui { get; set; }
    public List<ArticuloABMFamiliaEdicionDTO> Familias { get; set; } = new();
    /// <summary>
    /// Fecalt and Fecmod are nullable DateTime values and stay null unless filled.
    /// </summary>
    public DateTime? Fecalt { get; set; }
    public DateTime? Fecmod { get; set; }
    public short? Gtacom { get; set; }
    public short? Gtavta { get; set; }
    public decimal Impint { get; set; }
    public decimal Iva { get; set; }
    public List<ArticuloABMListaEdicionDTO> Listas { get; set; } = new();
    /// <summary>
    /// Each ListasQuitadas entry holds only a Lista number and a Fecvig date, not the full row that
    /// Listas carries.
    /// </summary>
    public List<ArticuloABMListaClaveDTO> ListasQuitadas { get; set; } = new();
    public int Marca { get; set; }
    public decimal? Mermas { get; set; }
    public int Modelo { get; set; }
    public short Moneda { get; set; }
    public bool Muelis { get; set; }
    public bool Muestk { get; set; }
    public int? NivelDestacado { get; set; }
    /// <summary>
    /// Nivmin, Nivopt and Nivrep are nullable decimals here, while ArticuloABMStockDTO keeps its
    /// level fields non-null, so moving values between the two needs a choice for null.
    /// </summary>
    public decimal? Nivmin { get; set; }
    public decimal? Nivopt { get; set; }
    public decimal? Nivrep { get; set; }
    public string Nropack1 { get; set; } = string.Empty;
    public string Nropack2 { get; set; } = string.Empty;
    public string Nropack3 { get; set; } = string.Empty;
    public string Observ { get; set; } = string.Empty;
    public string Percep { get; set; } = string.Empty;
    public short Perfil { get; set; }
    public decimal? Peso { get; set; }
    public decimal Poruti { get; set; }
    public decimal Prelis { get; set; }
    public short Presen { get; set; }
    public List<ArticuloABMProveedorEdicionDTO> Proveedores { get; set; } = new();
    public string Remcar { get; set; } = string.Empty;
    public short Rubro { get; set; }
    public bool Sindto { get; set; }
    public bool Siniva { get; set; }
    public bool Sinpre { get; set; }
    /// <summary>
    /// StockActual is nullable, unlike Stock in ArticuloABMDetalleDTO, so readers must allow for a
    /// card without it.
    /// </summary>
    public ArticuloABMStockDTO? StockActual { get; set; }
    public string Strbon { get; set; } = string.Empty;
    public string Struti { get; set; } = string.Empty;
    public short Subrub { get; set; }
    public short Tipcom { get; set; }
    public short Tipmov { get; set; }
    public short Tippro { get; set; }
    public int Ubicac { get; set; }
    public short Unidad { get; set; }
    public int? Univta { get; set; }
    public decimal? Volumen { get; set; }
    public bool Vtaweb { get; set; }
    public int? Wooid { get; set; }
}
