namespace QuataTia.DTOs.Faenas.Comunes;

public class FaenaDiaEntregaDTO
{
    public short DiaEntrega { get; set; }
    public short DiaFaena { get; set; }
    public string Familia { get; set; } = string.Empty;
    public int Numero { get; set; }
    /// <summary>Cliente (NUMINT de CUENTAS) al que se entrega ese día.</summary>
    public int Numint { get; set; }
    public string Presentacion { get; set; } = string.Empty;
    public bool SemanaSiguiente { get; set; }
    /// <summary>Dia de entrega como lo rotula el consolidado: "(sem. sig.)" cuando cae en la semana siguiente.</summary>
    public string EtiquetaDiaEntrega => FaenasEtiquetas.Dia(DiaEntrega) + (SemanaSiguiente ? " (sem. sig.)" : string.Empty);
}
