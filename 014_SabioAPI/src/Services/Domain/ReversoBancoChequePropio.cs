
/*
 * Immutable record holding two short values, CueBan and TipMov, compared by value.
 */
namespace SabioAPI.Services.Domain
{
    public sealed record ReversoBancoChequePropio( short CueBan, short TipMov)
    {
    }
}
