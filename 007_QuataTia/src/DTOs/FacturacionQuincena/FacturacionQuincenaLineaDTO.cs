namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaLineaDTO
{
}
