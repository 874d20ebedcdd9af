/*
 * Summarizes int counts next to lists of named gaps. Each list and the dictionary start empty, so
 * a summary with nothing to report still serializes as empty collections rather than nulls.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteInventarioDTO
{
    public string Alias { get; set; } = string.Empty;
    public List<string> Avisos { get; set; } = new();
    public int Cajas { get; set; }
    public string Circuito { get; set; } = string.Empty;
    public List<string> CircuitoCodigosFaltantes { get; set; } = new();
    public int CircuitoLargo { get; set; }
    public int CircuitoTramos { get; set; }
    public int Depositos { get; set; }
    public string Empresa { get; set; } = string.Empty;
    public int Letras { get; set; }
    /// <summary>
    /// Each entry is a ComprobanteLetraNecesariaDTO, which carries its own Categorias list and
    /// Clientes count.
    /// </summary>
    public List<ComprobanteLetraNecesariaDTO> LetrasNecesarias { get; set; } = new();
    public int Sucursales { get; set; }
    public int Talonarios { get; set; }
    public int Tipos { get; set; }
    public List<string> TiposMalRotulados { get; set; } = new();

    /// <summary>Voucher types per class ("1 Ventas" → count).</summary>
    public Dictionary<string, int> TiposPorClase { get; set; } = new();
    public List<string> TiposSinTalonario { get; set; } = new();
    public int UnidadesNegocio { get; set; }
    public int Vinculos { get; set; }
}
