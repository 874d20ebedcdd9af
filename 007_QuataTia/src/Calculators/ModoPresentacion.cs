/*
 * Defines four presentation modes, each with a fixed integer value.
 */
namespace QuataTia.Calculators;

public enum ModoPresentacion
{
    /// <summary>
    /// Zero, so an unset ModoPresentacion defaults to Ninguna.
    /// </summary>
    Ninguna = 0,
    Bultos = 1,
    BultosConPrecio = 2,
    Unidad = 3
}
