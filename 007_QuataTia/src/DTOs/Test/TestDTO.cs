/*
 * Plain carrier of six string values; none is initialized, so each starts null until set.
 */
namespace QuataTia.DTOs.Test
{
    public class TestDTO
    {
        public string Alias { get; set; }
        public string Nombre { get; set; }
        public string Server { get; set; }
        public string Puerto { get; set; }
        public string Base { get; set; }
        public string ApiVersion { get; set; }
    }
}
