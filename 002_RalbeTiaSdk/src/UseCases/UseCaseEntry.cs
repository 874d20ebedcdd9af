/*
 * Immutable data record for one use case; Carpeta and Oculta are optional.
 */
namespace RalbeTia.Sdk.UseCases;

/// <summary>
/// Positional record, so equality compares all seven values.
/// </summary>
public sealed record UseCaseEntry(
    string Codigo,
    string Label,
    string Descripcion,
    string Formul,
    bool EsPantalla,
    string? Carpeta = null,
    bool Oculta = false);
