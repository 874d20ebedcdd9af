namespace QuataTia.DTOs.CRM;

public class CrmAnuncioOpcionDTO
{

}
