/*
 * Shapes the hacienda step of weekly planning: a read response with one row per planned faena plus
 * week totals and an Editable flag, and a save request. The save row repeats only PlanFaena,
 * AnimalesComprar, the two dates and Obsolmedornes, so values such as MediasPedidas,
 * AnimalesSugeridos and the totals are not sent back by the client.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Comunes;

namespace QuataTia.DTOs.Faenas.Planificacion;

public class HaciendaFilaDTO
{
    public int PlanFaena { get; set; }
    public short DiaFaena { get; set; }
    public string NombreDiaFaena { get; set; } = string.Empty;
    public DateTime? FechaFaena { get; set; }
    public DateTime? FechaJaula { get; set; }
    public int MediasPedidas { get; set; }
    public int AnimalesSugeridos { get; set; }
    public int AnimalesComprar { get; set; }
    public int MediasResultantes { get; set; }
    public int RemanenteProduccion { get; set; }
    public int FaenaReal { get; set; }
    public string? Obsolmedornes { get; set; }
}

public class HaciendaResponseDTO : ResponseModelDTO
{
    public FaenaSemanaDTO? Semana { get; set; }
    /// <summary>
    /// Editable is a plain flag, and nothing in these types stops a save when it is false.
    /// </summary>
    public bool Editable { get; set; }
    public int TotalMediasPedidas { get; set; }
    public int TotalAnimales { get; set; }
    public int TotalMediasResultantes { get; set; }
    public int TotalRemanenteProduccion { get; set; }
    public List<HaciendaFilaDTO> Filas { get; set; } = [];
}

public class HaciendaFilaGuardarDTO
{
    public int PlanFaena { get; set; }
    public int AnimalesComprar { get; set; }
    public DateTime? FechaFaena { get; set; }
    public DateTime? FechaJaula { get; set; }
    public string? Obsolmedornes { get; set; }
}

public class HaciendaGuardarRequestDTO
{
    public int Semana { get; set; }
    public List<HaciendaFilaGuardarDTO> Filas { get; set; } = [];
}
