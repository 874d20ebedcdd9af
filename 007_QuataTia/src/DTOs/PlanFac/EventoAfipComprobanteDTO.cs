namespace QuataTia.DTOs.PlanFac;

public class EventoAfipComprobanteDTO
{

}
