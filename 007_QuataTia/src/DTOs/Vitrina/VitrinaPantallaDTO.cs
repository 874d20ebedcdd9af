namespace QuataTia.DTOs.Vitrina;

public class VitrinaPantallaDTO
{

}
