/*
 * Carries a fiscal year and a user number as integer filters, both zero unless set.
 */
namespace QuataTia.DTOs.Contabilidad;

public class ResultadosFiltrosDTO
{
    public int AnioFiscal { get; set; }
    public int Usuario { get; set; }
}
