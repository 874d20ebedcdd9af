namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaConsultaDTO
{
}
