/*
 * Builds a user diagnostic for one database chosen by alias, running the permission check first
 * unless the caller is a supervisor. It creates a context from the factory, counts use cases and
 * builds rows for root users and for the permission numbers held by store accounts. With no login
 * and no number it ends with a summary of supervisors. Otherwise it looks the person up and
 * reports an internal match with its related rows, a single external identity, or a candidate
 * list. The context opened here is disposed in the finally block on every path.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Login;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
    {
        public async Task<UsuarioDiagnosticoDTO> DiagnosticarAsync(
            string alias, string? login, short? numero, CancellationToken ct, bool operadorSupervisor)
        {
            // Supervisors skip the check; otherwise a missing permission returns a result holding
            // only the alias and the message, and no context is opened.
            if (!operadorSupervisor)
            {
                string? falta = await FaltaPermisoAsync(alias, "ABMUSUARIO");
                if (falta != null) return new UsuarioDiagnosticoDTO { Alias = alias, Mensaje = ParaElAgente(falta) };
            }

            SabioDbContext.SabioDbContext? db = _dbFactory.CreateDbContext(alias);
            try
            {
                UsuarioDiagnosticoDTO d = new UsuarioDiagnosticoDTO { Alias = alias };

                // Use cases: los que hay en la base y cuantos están bloqueados.
                var usecases = await db.Usecase.AsNoTracking()
                    .Select(u => new { u.Codigo, u.Bloque })
                    .ToListAsync(ct);
                d.UseCasesEnBase = usecases.Count;
                // Only use cases whose Bloque is exactly true count as blocked.
                d.UseCasesBloqueados = usecases.Count(u => u.Bloque == true);

                // Roots de la empresa y permisos de las cuentas de la tienda.
                List<short> roots = await db.Usuarios.AsNoTracking()
                    .Where(u => u.Esroot == true).Select(u => u.Numero).ToListAsync(ct);
                d.Roots = await ArmarFilasAsync(db, roots, ct);
                // Each distinct permission number from the accounts is passed to ArmarFilasAsync
                // as a user number, so the store section shows the users whose permissions the
                // accounts use.
                List<short> permisos = await db.Cuentas.AsNoTracking()
                    .Select(c => c.Permiso).Distinct().ToListAsync(ct);
                d.Tienda = await ArmarFilasAsync(db, permisos, ct);

                // The summary branch runs when login is blank and numero is null or 0; for
                // example, login "" with numero 0 gives the summary, but numero 5 goes on to the
                // search.
                if (String.IsNullOrWhiteSpace(login) && numero is null or 0)
                {
                    d.Encontrado = d.Roots.Count > 0;
                    // Rows flagged as Sabio support or as B2B ghosts are not counted as the
                    // company's own.
                    int ajenos = d.Roots.Count(r => !r.EsSoporteSabio && !r.FantasmaB2B);
                    int soporte = d.Roots.Count(r => r.EsSoporteSabio);
                    d.Mensaje = d.Roots.Count == 0
                        ? "Esta empresa no tiene supervisores."
                        : $"{d.Roots.Count} supervisor(es): {ajenos} de la empresa, {soporte} de soporte Sabio. "
                          + "Si esta instancia es tienda, los internos no entran por la web.";
                    return d;
                }

                // Here login may still be null when a nonzero numero was given; the ! only
                // silences the compiler's null warning.
                PersonaHallada hallado = await BuscarPersonaAsync(db, login!, numero, false, ct);

                if (hallado.Interno != null || hallado.Internos.Count > 0)
                {
                    // Además de los hallados, todo puesto que comparte el mail con alguno de ellos.
                    List<UsuariosModel> halladoTodo = new List<UsuariosModel>();
                    if (hallado.Interno != null) halladoTodo.Add(hallado.Interno);
                    foreach (UsuariosModel u in hallado.Internos)
                    {
                        // Merges the direct match and the other internal matches without repeating
                        // a Numero, with the direct match first.
                        if (halladoTodo.All(x => x.Numero != u.Numero)) halladoTodo.Add(u);
                    }
                    (List<UsuariosModel> gemelos, Dictionary<string, int> mismoMail) = await AmpliarPorMismoMailAsync(db, halladoTodo, ct);
                    // PIN counting is requested only for eight or fewer rows; nine same-mail users
                    // turn it off.
                    bool contarPin = gemelos.Count <= 8;
                    List<UsuarioDiagnosticoFilaDTO> todasLasFilas =
                        await ArmarFilasAsync(db, gemelos.Select(u => u.Numero).ToList(), ct, contarPin);
                    Dictionary<short, UsuarioDiagnosticoFilaDTO> porNumero =
                        todasLasFilas.ToDictionary(f => f.Numero);
                    // If the direct match has no built row, the else branch lists candidates
                    // instead of reporting a match.
                    if (hallado.Interno != null && porNumero.TryGetValue(hallado.Interno.Numero, out UsuarioDiagnosticoFilaDTO? principal))
                    {
                        d.Encontrado = true;
                        d.Usuario = principal;
                        d.Identidad = IdentidadDeInterno(hallado.Interno, hallado.Como);

                        string mail = MailNorm(hallado.Interno.Email);
                        // A mail missing from the count dictionary yields 0.
                        d.CompartenElMail = mismoMail.GetValueOrDefault(mail);
                        d.MismoMail = todasLasFilas
                            .Where(f => f.Numero != principal.Numero
                                        && MailNorm(f.Email).Equals(mail, StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        HashSet<short> idsMail = d.MismoMail.Select(f => f.Numero).ToHashSet();
                        // Rows that are neither the principal nor share its mail end up here, so
                        // each built row lands in at most one of these two lists.
                        d.OtrosConLaPista = todasLasFilas
                            .Where(f => f.Numero != principal.Numero && !idsMail.Contains(f.Numero))
                            .ToList();

                        // Los homónimos pasan por ArmarFilasAsync para que sus filas salgan completas.
                        HashSet<short> idsHomonimos = hallado.Homonimos.Select(h => h.Numero).ToHashSet();
                        // Homonyms not among the built rows are fetched without the principal, and
                        // then homonym rows already built are appended, including the principal's
                        // row when it is a homonym.
                        d.Homonimos = await ArmarFilasAsync(db,
                            [.. idsHomonimos.Where(n => n != principal.Numero)], ct);
                        d.Homonimos.AddRange(todasLasFilas.Where(f => idsHomonimos.Contains(f.Numero)));
                    }
                    else
                    {
                        // El puesto no está en la lista: no se la inventa.
                        d.Encontrado = false;
                        d.Candidatos = new List<UsuarioIdentidadHalladaDTO>();
                        d.Candidatos.AddRange(hallado.Internos.Select(u => IdentidadDeInterno(u, hallado.Como)));
                        d.Candidatos.AddRange(hallado.Externos.Select(IdentidadDeExterno));
                        // With no principal, every built row is shown as a related hit.
                        d.OtrosConLaPista = todasLasFilas;
                    }
                    d.Mensaje = ArmarMensajeDiagnostico(d, hallado);
                    return d;
                }

                // Only a single external hit counts as found; any Tipo other than "cliente" is
                // reported as a seller.
                if (hallado.Externos.Count == 1)
                {
                    IdentidadExterna e = hallado.Externos[0];
                    d.Encontrado = true;
                    d.Identidad = IdentidadDeExterno(e);
                    d.Mensaje = e.Tipo == "cliente"
                        ? $"{e.Etiqueta} es cliente de la tienda. Entra con el mail de la cuenta. "
                          + $"Los permisos los hereda de {e.LoginInterno ?? "un interno"}. No es un usuario interno."
                        : $"{e.Etiqueta} es vendedor de la tienda. Los permisos los hereda de {e.LoginInterno ?? "un interno"}.";
                    return d;
                }

                // Zero or several external hits both end here, and the message depends on whether
                // any candidates exist.
                d.Encontrado = false;
                d.Candidatos = hallado.Externos.Select(IdentidadDeExterno).ToList();
                d.Mensaje = d.Candidatos.Count > 0
                    ? "Hay varios con esa pista. Eligió el modelo el que matchea el encargo; si no, preguntá con nombre y apellido o mail."
                    : "No aparece ni como interno, ni como cliente, ni como vendedor con esa pista.";
                return d;
            }
            finally
            {
                // Runs after every return and on exceptions or cancellation, so the context is
                // always released.
                if (db != null) await db.DisposeAsync();
            }
        }
    }
}
