namespace QuataTia.DTOs.Tesoreria;

public class CanjeEfectivoLineaDTO
{
}
