/*
 * Holds ledger filters by AnioFiscal, an optional SucursalId and a Usuario, with CancellationToken
 * kept as a string.
 */
namespace QuataTia.DTOs.Contabilidad;

public class MayorSucursalFiltrosDTO
{
    public int AnioFiscal { get; set; }
    public string CancellationToken { get; set; } = string.Empty;
    public int? SucursalId { get; set; }
    public int Usuario { get; set; }
}
