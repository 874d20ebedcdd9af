namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaAplicacionDTO
{

}
