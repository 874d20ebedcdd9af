/*
 * Contract returning an FceObligacion for one CUIT, or a dictionary keyed by CUIT for several,
 * given a database context, alias and emission date.
 */
namespace SabioAPI.Services.Afip
{
    public interface IAfipFceObligacionService
    {
        Task<FceObligacion> ConsultarAsync(SabioDbContext.SabioDbContext db, string alias, long cuitConsultada, DateTime fechaEmision, CancellationToken ct = default);

        Task<IReadOnlyDictionary<long, FceObligacion>> ConsultarVariosAsync(SabioDbContext.SabioDbContext db, string alias, IReadOnlyCollection<long> cuits, DateTime fechaEmision, CancellationToken ct = default);
    }
}
