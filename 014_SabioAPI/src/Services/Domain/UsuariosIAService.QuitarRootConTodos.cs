/*
 * Demotes selected users from supervisor (root) and gives a group, rather than each person, the
 * full pack of grantable screens. Candidates come from the requested logins or numbers, plus every
 * current root when asked. Each candidate is classified as skipped or to be demoted. The run stops
 * if no real supervisor would remain across the whole database. Without aplicarDirecto it only
 * saves a draft in the session and returns its text; with it, it replaces the group's pack, moves
 * each person into the group, clears caches and audits each change.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
    {
        public async Task<UsuarioQuitarRootResultDTO> QuitarRootConTodosAsync(
            string alias, UsuarioQuitarRootRequestDTO request, UsuarioWriteSesion sesion, CancellationToken ct, bool aplicarDirecto)
        {
            // A missing permission returns a failed result carrying the message, before any
            // database work.
            var q=await FaltaPermisoAsync(alias, "MODIUSUARI", "ABMSEGURI"); if(q!=null) return new UsuarioQuitarRootResultDTO { Success=false, Mensaje=q };
            await using var db=_dbFactory.CreateDbContext(alias);

            // pantallas que puede llevar el pack del grupo
            var packCodigos=await db.Usecase.AsNoTracking()
                .Select(u=>new{ Codigo=(u.Codigo??"").Trim(), u.Bloque })
                .ToListAsync(ct);
            // Codes are trimmed, cut to 10 characters and de-duplicated ignoring case, so
            // "abcdefghijkl" and "ABCDEFGHIJxx" become one entry, "abcdefghij".
            var existentes=packCodigos.Where(u=>EsPantallaOtorgable(u.Codigo,u.Bloque))
                .Select(u=>u.Codigo.Length<=10?u.Codigo:u.Codigo[..10]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Counts every row with Bloque true, whether or not it passed the filter above.
            var bloqueadosOmitidos=packCodigos.Count(u=>u.Bloque==true);

            // quiénes dejarían de ser supervisor
            var except=new HashSet<string>(request.ExceptLogins.Where(s=>!string.IsNullOrWhiteSpace(s)).Select(s=>s.Trim()),
                StringComparer.OrdinalIgnoreCase);
            var objetivos=await ResolverVariosAsync(db, request.Logins, request.Numeros, ct);
            // Holds only the explicitly named users; later checks use it to let naming override
            // the store and support protections.
            var aSacar=new HashSet<short>(objetivos.Select(u=>u.Numero));
            var candidatos=new Dictionary<short, UsuariosModel>();
            // Keyed by Numero, so a user both named and found among all roots appears once.
            foreach(var us in objetivos) candidatos[us.Numero]=us;
            if(request.TodosLosRoots)
            {
                var roots=await db.Usuarios.Where(u=>u.Esroot==true).ToListAsync(ct);
                foreach(var us in roots) candidatos[us.Numero]=us;  // unión: pedidos + en general
            }
            // Nothing named and no roots found gives a failure with no rows.
            if(candidatos.Count==0)
                return new UsuarioQuitarRootResultDTO { Success=false, Mensaje="No hay a quién tocar. Decí el login o pedí todos los supervisores." };

            // quién queda de supervisor al final (de TODA la base, no solo entre candidatos)
            var todasRoot=await db.Usuarios.AsNoTracking().Where(u=>u.Esroot==true).Select(u=>new{ u.Numero, u.Login }).ToListAsync(ct);

            var res=new UsuarioQuitarRootResultDTO
            {
                Success=true,
                UseCasesOtorgados=existentes.Count,
                UseCasesBloqueadosOmitidos=bloqueadosOmitidos
            };

            foreach(var us in candidatos.Values.OrderBy(x=>x.Login))
            {
                var login=(us.Login??"").Trim();
                // Name falls back to an empty string.
                var fila=new UsuarioQuitarRootFilaDTO
                {
                    Numero=us.Numero, Login=login, Nombre=us.Nombre??"",
                    FantasmaB2B=EsFantasmaB2B(us), EsSoporteSabio=EsSoporteSabio(login)
                };
                // Precedence matters: the except list wins even over explicit naming, while the
                // store and support protections apply only to users not named.
                if(except.Contains(login)) { fila.Accion="omitido"; fila.Motivo="lo pediste dejar supervisor"; }
                else if(EsFantasmaB2B(us) && !aSacar.Contains(us.Numero))
                { fila.Accion="omitido"; fila.Motivo="es la tienda (Cliente Web / Vendedor Web). Nombralo si de verdad hay que tocarlo"; }
                else if(EsSoporteSabio(login) && !aSacar.Contains(us.Numero))
                { fila.Accion="omitido"; fila.Motivo="es soporte Sabio. Se deja supervisor; nombralo si también hay que bajarlo"; }
                else
                {
                    fila.Accion="previa";
                    fila.Motivo=us.Esroot==true?"deja de ser supervisor y entra al grupo con todas las pantallas":"ya no es supervisor; entra al grupo con todas las pantallas";
                }
                res.Filas.Add(fila);
            }
            // Both actions are included because the set is built before previews are turned into
            // "aplicar".
            var aBajar=new HashSet<short>(res.Filas.Where(f=>f.Accion=="aplicar" || f.Accion=="previa").Select(f=>f.Numero));

            // los que quedan después de bajar a los seleccionados
            var sigueRoot=todasRoot.Where(r=>!aBajar.Contains(r.Numero)).ToList();
            // Remaining logins are trimmed, blanks dropped, de-duplicated ignoring case and sorted
            // for the messages.
            var queQuedan=(sigueRoot.Select(r=>(r.Login??"").Trim()).Where(s=>s.Length>0)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s=>s).ToList();
            res.RootsQueQuedan=queQuedan;
            // Remaining roots numbered -101 or -100 do not count toward keeping a real supervisor.
            bool queda=sigueRoot.Any(r=>r.Numero!=-101 && r.Numero!=-100);
            // Returns the rows with the failure, so the caller still sees the plan that was
            // refused.
            if(queQuedan.Count==0 || !queda)
            {
                res.Success=false;
                res.Mensaje="Quedaría la empresa sin un supervisor de verdad (dueño o soporte). Decí quién queda. No cuenta dejar solo la tienda.";
                return res;
            }

            // A blank name falls back to NombreGrupoAdministradores, and the result goes through
            // Left with 40.
            var groupName=Left(string.IsNullOrWhiteSpace(request.GrupoNombre)?NombreGrupoAdministradores:request.GrupoNombre!.Trim(),40);
            // Written back into the request so the saved draft carries the resolved name.
            request.GrupoNombre=groupName;
            res.GrupoNombre=groupName;
            // For numbers 7 and 3, group "Admins" and 25 screens this gives
            // "deroot|3,7|Admins|25".
            var loteLabel="deroot|"+string.Join(",",aBajar.OrderBy(x=>x))+"|"+groupName+"|"+existentes.Count;

            if(!aplicarDirecto)
            {
                // VISTA: no tocamos nada.
                res.Aplicado=false;
                // Preview labels: the group line, each previewed person as login or "login
                // (name)", then the remaining supervisors.
                var etiquetas=new List<string>{ "Grupo "+groupName+": "+existentes.Count+" pantallas de Seguridad (el pack vive en el grupo, no en cada persona)" };
                etiquetas.AddRange(res.Filas.Where(f=>f.Accion=="previa").Select(f=>string.IsNullOrWhiteSpace(f.Nombre)?f.Login:f.Login+" ("+f.Nombre+")"));
                etiquetas.AddRange(queQuedan.Count>0?new[]{ "Siguen supervisores: "+string.Join(", ",queQuedan) }:System.Array.Empty<string>());
                request.FilasEtiquetas=etiquetas;
                // Stores the draft in the session and writes nothing to the database; the reply
                // text is then read back from _previa.
                GuardarPrevia(sesion,alias,"deroot","lote",loteLabel,aBajar.Count+" deja(n) de ser supervisor; pack en grupo "+groupName+" ("+existentes.Count+" pantallas)",request);
                res.Mensaje=_previa.Texto(sesion,alias,0);
                res.HayBorrador=true;
                return res;
            }

            // aplicar: marcamos lo que se aplica (persistido abajo)
            foreach(var x in res.Filas.Where(f=>f.Accion=="previa")) x.Accion="aplicar";

            // After the conversion above, this holds exactly the rows that were previews.
            var aplicables=res.Filas.Where(f=>f.Accion=="aplicar").ToList();
            var losNums=new List<short>(aplicables.Select(f=>f.Numero));

            // el grupo administradores: el pack es de él; lo asegura / crea.
            var (grupoEl, gErr)=await AsegurarGrupoAsync(db, groupName, ct);
            // A null group returns gErr, or a default message, before anything is saved.
            if(grupoEl is null)
            { res.Success=false; res.Mensaje=gErr??"No pude asegurar el grupo."; return res; }
            var grupo=grupoEl;

            // reemplaza el pack del grupo por exactamente el pedido (quita los que ya no)
            await ReemplazarPergrupoAsync(db, grupo.Numero, existentes, ct);
            // Commits the group's pack before members are adjusted, so a later per-person error
            // leaves the pack saved.
            await db.SaveChangesAsync(ct);

            // meter/acomodar a cada seleccionado en el grupo
            foreach(var numx in losNums)
            {
                // The first error stops the loop; earlier people stay adjusted and later ones are
                // untouched.
                var merr=await AjustarPersonaAlGrupoAsync(alias, numx, grupo.Numero, false, true, true, ct);
                if(merr!=null){ res.Success=false; res.Mensaje=merr; return res; }
            }

            // Caches are cleared only after every person was adjusted.
            await InvalidarCachesAsync(alias);

            // Writes one audit entry per applied row, listing who remains supervisor.
            foreach(var x in res.Filas.Where(f=>f.Accion=="aplicar"))
                await AuditarAsync(alias, "IA usuarios: deja de ser supervisor "+x.Login+" ("+x.Nombre+"); pack en grupo "+grupo.Nombre+" ("+existentes.Count+" pantallas). Siguen supervisores: "+string.Join(", ",queQuedan)+".", x.Numero, ct);
            res.Aplicado=true;
            res.GrupoNombre=grupo.Nombre;
            // Uses the stored group name from grupo, not the requested text.
            res.Mensaje="Listo. El pack quedó en el grupo "+grupo.Nombre+". "
                +"Siguen como supervisores: "+string.Join(", ",queQuedan)+". "
                +"Que cierre sesión y vuelva a entrar.";
            return res;
        }
    }
}
