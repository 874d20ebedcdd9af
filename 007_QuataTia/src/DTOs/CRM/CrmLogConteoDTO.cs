/*
 * Holds counts of log entries per level, and Total is recomputed from the four counts on every
 * read, so it has no setter; 2 critical, 3 error, 10 info and 1 warning give 16.
 */
namespace QuataTia.DTOs.CRM;

public class CrmLogConteoDTO
{
    public int Critical { get; set; }
    public int Error { get; set; }
    public int Info { get; set; }
    public int Total => Critical + Error + Info + Warning;
    public int Warning { get; set; }
}
