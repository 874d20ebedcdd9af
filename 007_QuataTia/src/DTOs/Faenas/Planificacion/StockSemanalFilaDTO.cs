namespace QuataTia.DTOs.Faenas.Planificacion;

public class StockSemanalFilaDTO
{
}
