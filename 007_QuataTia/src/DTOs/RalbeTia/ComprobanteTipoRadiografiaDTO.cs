/*
 * Collects the properties of one voucher type in a single flat object: flags, sign texts, row
 * counts per key and links in both directions. Every list and the dictionary start empty, and
 * TipoNombre is the only nullable member.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteTipoRadiografiaDTO
{
    public bool AfectaSaldo { get; set; }
    public bool AfectaStock { get; set; }
    public string Alias { get; set; } = string.Empty;
    public List<string> Avisos { get; set; } = new();
    public string Codigo { get; set; } = string.Empty;
    public List<ComprobanteComportamientoDTO> Comportamientos { get; set; } = new();
    public bool ComprometeStock { get; set; }
    public List<string> ContinuaHacia { get; set; } = new();
    public string Contra { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public bool DescuentaComprometido { get; set; }
    public bool EsPresupuesto { get; set; }
    public bool Existe { get; set; }
    /// <summary>
    /// A key missing from this dictionary is different from a key present with value 0. Consumers
    /// that treat the two alike should read with TryGetValue and fall back to 0.
    /// </summary>
    public Dictionary<string, int> FilasPorTabla { get; set; } = new();
    public short LibroIva { get; set; }
    /// <summary>
    /// The three Signo properties are strings, not numbers, so their meaning depends on the text
    /// the producer writes.
    /// </summary>
    public string SignoComprometido { get; set; } = string.Empty;
    public string SignoSaldo { get; set; } = string.Empty;
    public string SignoStock { get; set; } = string.Empty;
    public string TablaDeclarada { get; set; } = string.Empty;
    public bool TablaInconsistente { get; set; }
    public List<ComprobanteTalonarioVinculoDTO> Talonarios { get; set; } = new();
    public short Tipo { get; set; }
    public short TipoCuenta { get; set; }
    public string? TipoNombre { get; set; }
    public List<string> VieneDesde { get; set; } = new();
}
