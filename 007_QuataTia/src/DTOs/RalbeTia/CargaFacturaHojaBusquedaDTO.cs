/*
 * Search result that holds CargaFacturaHojaOpcionDTO items, empty by default.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaHojaBusquedaDTO
{
    public List<CargaFacturaHojaOpcionDTO> Items { get; set; } = new();
}
