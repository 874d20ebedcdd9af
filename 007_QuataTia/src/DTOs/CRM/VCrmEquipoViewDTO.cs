namespace QuataTia.DTOs.CRM;

public class VCrmEquipoViewDTO
{
}
