/*
 * Holds an optional next key as a nullable 64-bit number.
 */
namespace QuataTia.DTOs.OBJ
{
    public class OBJSiguienteClaveDTO
    {
        public long? Valor { get; set; }
    }
}
