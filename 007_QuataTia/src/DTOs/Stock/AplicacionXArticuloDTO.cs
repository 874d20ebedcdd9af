/*
 * Carries five text fields for one model and brand row; each starts as an empty string, so none is
 * null after construction.
 */
namespace QuataTia.DTOs.Stock
{
    public class AplicacionXArticuloDTO
    {
        public string NUMMOD { get; set; } = string.Empty;
        public string MODELO { get; set; } = string.Empty;
        public string NUMMAR { get; set; } = string.Empty;
        public string MARCA { get; set; } = string.Empty;
        public string ORDEN { get; set; } = string.Empty;
    }
}
