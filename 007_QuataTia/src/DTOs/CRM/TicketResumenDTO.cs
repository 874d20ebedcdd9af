namespace QuataTia.DTOs.CRM;

public class TicketResumenDTO
{
}
