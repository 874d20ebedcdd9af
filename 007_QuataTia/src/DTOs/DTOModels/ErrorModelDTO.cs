/*
 * Holds an error's status code, title and detail, with both strings starting empty rather than
 * null.
 */
namespace QuataTia.DTOs.DTOModels
{
    public class ErrorModelDTO
    {
        public int StatusCode { get; set; }
        public string ErrorTitle { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
    }
}
