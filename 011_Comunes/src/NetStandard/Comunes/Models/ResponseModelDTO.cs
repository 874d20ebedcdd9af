/*
 * Defines a response shape: a success flag plus an optional error holding a status code, title and
 * detail.
 */
namespace NetStandard.Comunes.Models
{
    public class ErrorModelDTO
    {
        public int StatusCode { get; set; }
        public string ErrorTitle { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
    }

    public class ResponseModelDTO
    {
        public virtual bool Success { get; set; }
        public ErrorModelDTO? Error { get; set; }
    }
}
