/*
 * Holds one planned faena entry: integer counts such as AnimalesComprar, MediasPedidas,
 * MediasResultantes, RemanenteProduccion and FaenaReal, plus a DiaFaena short. FechaFaena and
 * FechaJaula are nullable and stay null until assigned.
 */
namespace QuataTia.DTOs.Faenas.Planificacion;

public class FaenaPlanificadaDTO
{
    public int AnimalesComprar { get; set; }
    public short DiaFaena { get; set; }
    public int FaenaReal { get; set; }
    public DateTime? FechaFaena { get; set; }
    public DateTime? FechaJaula { get; set; }
    public int MediasPedidas { get; set; }
    public int MediasResultantes { get; set; }
    public int Numero { get; set; }
    public string Obsolmedornes { get; set; } = string.Empty;
    public int RemanenteProduccion { get; set; }
    public int Semana { get; set; }
}
