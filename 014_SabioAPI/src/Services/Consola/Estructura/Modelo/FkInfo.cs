/*
 * Immutable positional record; AlActualizar and AlBorrar default to empty strings when omitted.
 */
namespace SabioAPI.Services.Consola.Estructura.Modelo
{
    public sealed record FkInfo(
        string Table,
        string ConstraintName,
        string AlActualizar = "",
        string AlBorrar = "");
}
