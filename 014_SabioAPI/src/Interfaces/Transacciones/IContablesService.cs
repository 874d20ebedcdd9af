using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Transacciones;

namespace SabioAPI.Interfaces.Transacciones
{
    /// <summary>
    /// Accounting entries are inserted line by line. Delete and annul take the entry as a string
    /// and report the outcome in ResponseModelDTO.
    /// </summary>
    public interface IContablesService
    {
        /// <summary>Inserta un movimiento contable (DIARTIE, línea por línea).</summary>
        ResponseModelDTO InsertarMovimientoContable(TransacContableDTO dto);

        /// <summary>
        /// Borra un asiento de movimiento contable.
        /// </summary>
        ResponseModelDTO EliminarMovimientoContable(string r);

        /// <summary>
        /// Anula un asiento de movimiento contable.
        /// </summary>
        ResponseModelDTO AnularMovimientoContable(string r);
    }
}
