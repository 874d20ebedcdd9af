namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaLookupsDTO
{
}
