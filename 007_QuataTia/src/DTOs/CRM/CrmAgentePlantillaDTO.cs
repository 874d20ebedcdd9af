namespace QuataTia.DTOs.CRM;

public class CrmAgentePlantillaDTO
{
}
