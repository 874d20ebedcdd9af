/*
 * Names the value kinds with fixed integer codes.
 */
namespace BE_Stock
{
    internal enum TipoValor
    {
        /// <summary>
        /// Zero is the default for any unassigned TipoValor.
        /// </summary>
        Ninguno = 0,
        PorcentajeReposicion = 1,
        Bonificacion = 2,
        Utilidad = 3,
        PrecioLista = 4,
        MontoReposicion = 5
    }
}
