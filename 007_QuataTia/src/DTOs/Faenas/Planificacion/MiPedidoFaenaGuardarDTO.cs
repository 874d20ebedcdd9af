/*
 * Holds seven plain integers, each 0 when omitted, stored together with a PlanFaena number.
 */
namespace QuataTia.DTOs.Faenas.Planificacion;

public class MiPedidoFaenaGuardarDTO
{
    public int CareConHueso { get; set; }
    public int CareSinHueso { get; set; }
    public int Costillar { get; set; }
    public int Cuarteado { get; set; }
    public int MediasEnteras { get; set; }
    public int PlanFaena { get; set; }
    public int Pulpas { get; set; }
}
