namespace QuataTia.DTOs.CRM;

public class CrmLogConteoDTO
{
    public int Critical { get; set; }
    public int Error { get; set; }
    public int Info { get; set; }
    public int Total { get; set; }
    public int Warning { get; set; }
}
