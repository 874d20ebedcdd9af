namespace QuataTia.DTOs.CRM;

public class CrmOpcionDTO
{
}
