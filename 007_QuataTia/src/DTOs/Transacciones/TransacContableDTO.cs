/*
 * Plain data holder: a nullable dataset string and a short.
 */
namespace QuataTia.DTOs.Transacciones
{
    public class TransacContableDTO
    {
        public string? dataset { get; set; }
        public short tipoctadestino { get; set; }
    }
}
