/*
 * Carries the text, profile, account and code filters plus paging for a voucher search, with a
 * default of page 1 and 50 rows.
 */
namespace QuataTia.DTOs.Comprobantes.Buscador
{
    public class BuscadorComprobantesRequestDTO
    {
        public string? SearchText { get; set; }
        public string Perfil { get; set; } = string.Empty;
        public int? Ctacte { get; set; }
        public string? CodigosCompro { get; set; }
        public int Pagina { get; set; } = 1;
        public int PageSize { get; set; } = 50;
    }
}
