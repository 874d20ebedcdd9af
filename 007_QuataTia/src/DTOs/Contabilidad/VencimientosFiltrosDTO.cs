namespace QuataTia.DTOs.Contabilidad;

public class VencimientosFiltrosDTO
{
    public string? CodClie { get; set; }
    public int? Idefact { get; set; }
    public bool IncluirCero { get; set; }
    public byte PageSize { get; set; }
    public byte Pagina { get; set; }
    public string TiposCtacte { get; set; } = string.Empty;
}
