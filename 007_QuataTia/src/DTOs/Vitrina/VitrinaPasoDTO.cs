namespace QuataTia.DTOs.Vitrina;

public class VitrinaPasoDTO
{

}
