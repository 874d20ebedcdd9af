/*
 * Exposes one shared static array holding three alternative screen-name strings.
 */
namespace SabioAPI.Services.Agenda;

public static class AgendaPantallas
{
    public static readonly string[] CuentaCorriente =
        { "MovimientosCtaCte", "CuentaCorriente", "CtaCte" };
}
