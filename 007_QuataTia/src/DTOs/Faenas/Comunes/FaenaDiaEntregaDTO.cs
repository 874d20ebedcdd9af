namespace QuataTia.DTOs.Faenas.Comunes;

public class FaenaDiaEntregaDTO
{
    public short DiaEntrega { get; set; }
    public short DiaFaena { get; set; }
    public string Familia { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string Presentacion { get; set; } = string.Empty;
    public bool SemanaSiguiente { get; set; }
    public string EtiquetaDiaEntrega => FaenasEtiquetas.Dia(DiaEntrega);
}
