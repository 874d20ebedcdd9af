namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaResumenDTO
{
}
