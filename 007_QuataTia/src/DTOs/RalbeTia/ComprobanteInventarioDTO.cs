namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteInventarioDTO
{
    public bool Alias { get; set; }
    public List<string> Avisos { get; set; } = new();
    public bool Cajas { get; set; }
    public string Circuito { get; set; } = string.Empty;
    public List<object> CircuitoCodigosFaltantes { get; set; } = new();
    public int CircuitoLargo { get; set; }
    public int CircuitoTramos { get; set; }
    public bool Depositos { get; set; }
    public bool Empresa { get; set; }
    public bool Letras { get; set; }
    public List<object> LetrasNecesarias { get; set; } = new();
    public bool Sucursales { get; set; }
    public bool Talonarios { get; set; }
    public bool Tipos { get; set; }
    public IEnumerable<object> TiposMalRotulados { get; set; }
    public List<object> TiposPorClase { get; set; } = new();
    public List<string> TiposSinTalonario { get; set; } = new();
    public bool UnidadesNegocio { get; set; }
    public bool Vinculos { get; set; }
}
