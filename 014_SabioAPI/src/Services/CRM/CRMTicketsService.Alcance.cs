/*
 * Works out which tickets a caller may see and applies that as a filter on ticket queries.
 * AlcanceDel turns the caller's data scope into a small dictionary keyed by CUENTA or VENDEDOR.
 * TicketEnAlcance and NotasAsync open a context for the session alias and pass that dictionary to
 * EnAlcance, which turns it into a filter on Crm_Relaciones. NotasAsync then uses the filtered
 * ticket numbers as a subquery to fetch internal note texts.
 */
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Permissions;
using SabioAPI.Extensions;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    // partial: el alcance de tickets de quien pregunta (CRMTicketsService.Alcance.cs).
    public partial class CRMTicketsService
    {
        /// <summary>
        /// These keys are written by AlcanceDel and read by EnAlcance, so both sides must use the
        /// same strings.
        /// </summary>
        private const string AlcanceCuenta = "CUENTA";
        private const string AlcanceVendedor = "VENDEDOR";

        /// <summary>
        /// Empresa: vacío (ve todos). Cuenta: los tickets de esa cuenta. Vendedor: los de las
        /// cuentas de su cartera. Una identidad sin resolver no ve ninguno. El usuario no cambia
        /// el alcance: lo decide el alcance de datos de su identidad.
        /// </summary>
        public Task<IReadOnlyDictionary<string, string>> AlcanceDel(string usuario, AgentDataScope alcanceDatos, CancellationToken ct = default)
        {
            var alcance = new Dictionary<string, string>();
            // A missing account or seller number becomes "0", which filters on number 0. A scope
            // that sees the whole company gets an empty dictionary, which means no filter.
            if (alcanceDatos.Kind == AgentScopeKind.Cuenta)
                alcance[AlcanceCuenta] = (alcanceDatos.Cuenta ?? 0).ToString();
            else if (alcanceDatos.Kind == AgentScopeKind.Vendedor)
                alcance[AlcanceVendedor] = (alcanceDatos.Vendedor ?? 0).ToString();
            else if (!alcanceDatos.VeTodaLaEmpresa)
                alcance[AlcanceCuenta] = "0";
            return Task.FromResult<IReadOnlyDictionary<string, string>>(alcance);
        }

        public async Task<bool> TicketEnAlcance(IReadOnlyDictionary<string, string>? alcance, int numero, CancellationToken ct = default)
        {
            // AliasDeLaSesion throws before any query runs if the request has no alias.
            using var db = _dbContextFactory.CreateDbContext(AliasDeLaSesion());
            return await EnAlcance(db, alcance).AnyAsync(r => r.Numero == numero, ct);
        }

        public async Task<List<(int Ticket, string Texto)>> NotasAsync(IReadOnlyDictionary<string, string>? alcance, IReadOnlyCollection<int> numeros, CancellationToken ct = default)
        {
            using var db = _dbContextFactory.CreateDbContext(AliasDeLaSesion());
            // This is not run on its own; it becomes a subquery of the notes query, so an empty
            // numeros list returns no notes.
            var visibles = EnAlcance(db, alcance).Where(r => numeros.Contains(r.Numero)).Select(r => r.Numero);
            // A movement with several detail rows yields one entry per row.
            var notas = await db.Crm_Mov_Relaciones.AsNoTracking()
                .Join(db.Crm_Det_Mov_Relaciones.AsNoTracking(), m => m.Numero, d => d.Movrelacion, (m, d) => new { m, d })
                .Where(x => visibles.Contains(x.m.Relacion) && x.m.Interno == 1 && x.d.Texto != null)
                .OrderByDescending(x => x.m.Numero)
                .Select(x => new { x.m.Relacion, x.d.Texto })
                .ToListAsync(ct);
            // The query already drops null texts, so the ! only silences the compiler.
            return notas.Select(n => (n.Relacion, n.Texto!)).ToList();
        }

        private string AliasDeLaSesion()
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo obtener el alias del usuario");
            return alias;
        }

        /// <summary>Los tickets que el alcance deja ver; una clave que no se entiende no deja ver ninguno.</summary>
        private static IQueryable<Crm_RelacionesModel> EnAlcance(SabioDbContext.SabioDbContext db, IReadOnlyDictionary<string, string>? alcance)
        {
            var tickets = db.Crm_Relaciones.AsNoTracking();
            if (alcance is null || alcance.Count == 0) return tickets;
            // CUENTA is checked first and wins if both keys are present. A non-numeric value falls
            // through to the next check.
            if (alcance.TryGetValue(AlcanceCuenta, out var c) && int.TryParse(c, out var cuenta))
                return tickets.Where(r => r.Cuenta == cuenta);
            // A value outside the short range, such as "40000", fails to parse, so the ticket set
            // is empty.
            if (alcance.TryGetValue(AlcanceVendedor, out var v) && short.TryParse(v, out var vendedor))
                return tickets.Where(r => db.Cuentas.Any(x => x.Numint == r.Cuenta && x.Vended == vendedor));
            // The always-false filter keeps the query type and returns no rows.
            return tickets.Where(r => false);
        }
    }
}
