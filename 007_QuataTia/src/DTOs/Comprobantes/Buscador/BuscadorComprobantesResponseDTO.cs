/*
 * Returns one page of voucher search rows with the page number, the page size and the shared
 * response fields.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes.Buscador
{
    public class BuscadorComprobantesResponseDTO : ResponseModelDTO
    {
        public List<BuscadorComprobanteItemDTO> Items { get; set; } = new List<BuscadorComprobanteItemDTO>();
        public int Pagina { get; set; }
        public int PageSize { get; set; }
    }
}
