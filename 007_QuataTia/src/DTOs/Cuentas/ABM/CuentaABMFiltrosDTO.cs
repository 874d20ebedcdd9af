/*
 * Paging input for the account list: page number and records per page, both zero unless set.
 */
namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMFiltrosDTO
{
    public int Pagina { get; set; }
    public int RegistrosPorPagina { get; set; }
}
