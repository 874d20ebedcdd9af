/*
 * Carries a log entry made of an optional case label and text that starts empty.
 */
namespace QuataTia.DTOs.Escritorio
{
    public class EscritorioLogRequest
    {
        public string? Caso { get; set; }
        public string Texto { get; set; } = "";
    }
}
