/*
 * Response wrapping a list of articles with code, description and quantity; the list starts empty
 * and the properties use lowercase names.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.StockArticulos
{
    public class ObtenerStockArticulosResponseDTO : ResponseModelDTO
    {
        public List<StockArticulosResponseDTO> StockArticulos { get; set; } = new List<StockArticulosResponseDTO>();
    }

    public class StockArticulosResponseDTO
    {
        public string codigo { get; set; }
        public string descripcion { get; set; }
        public decimal cantidad { get; set; }
    }
}
