/*
 * Request naming one line to delete by its Numero, Asient and Reglon values.
 */
namespace QuataTia.DTOs.Tesoreria
{
    public class LibroBancoEliminarRequestDTO
    {
        public short Numero { get; set; }
        public int Asient { get; set; }
        public short Reglon { get; set; }
    }
}
