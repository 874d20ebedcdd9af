using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Faenas.Costeo;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

/// <summary>
/// Mantiene las formas de pedido (Fae_ForPed) alineadas con el catalogo HACIENDA.TIPDES
/// ("Tipos de despostada"). Cada tipo para pedido tiene su forma.
///
/// Mapeo: la forma se liga al tipo por su campo propio Fae_ForPed.TIPDES, NO por el nombre.
/// Asi, si el usuario renombra un tipo, la forma se actualiza por nombre y sigue ligada al
/// mismo tipo: no se duplica ni se pierde.
///
/// Atributos replicados desde el tipo:
///   - NOMBRE              : nombre visible.
///   - FAMILI              : M | Q | C | D (cualquier otro valor -> D)
///   - USAMULTIP           : multiplo S/N
///   - MULTVAL             : multiplo de captura (0 si USAMULTIP=N)
///   - MULTMIN             : minimo (0 si USAMULTIP=N)
///   - ACTIVO              : S; las formas que ya no estan en el catalogo pasan a N
///   - ORDEN               : M=10, Q=20, C=20+10*forma, resto 30+forma
///   - TIPDES              : Fae_ForPed.TIPDES -> Hacienda HACIENDA.TIPDES
/// </summary>
internal static class FaeForpedDesdeTipos
{
    /// <summary>
    /// Mantiene Fae_ForPed alineado con el catalogo HACIENDA.TIPDES y guarda los cambios.
    /// </summary>
    public static async Task SincronizarAsync(SabioDbContext.SabioDbContext db, FaePedidosContext ped)
    {
        var (existe, tipos) = await FaeTipDesposteCatalogo.ListarConEstadoAsync(db);
        if (!existe) return; // tabla HACIENDA.TIPDES ausente -> nada que sincronizar

        // Only types marked for ordering get a form; forms of every other type fall into the
        // deactivation loop below.
        var paraPedido = tipos.Where(t => t.EsParaPedido).ToList();

        // ---- Snapshots del estado actual ----
        var formas    = await ped.Formas.ToListAsync();
        // Numbers for new rows are taken as max plus one from snapshots read once, then advanced
        // by each helper's return value; the counters must be threaded back or two rows would get
        // the same number. An empty table yields 1.
        var nextDisp  = (await ped.Disponibles.MaxAsync(x => (int?)x.Numero) ?? 0) + 1;
        var nextBocaFor = (await ped.BocaFormas.MaxAsync(x => (int?)x.Numero) ?? 0) + 1;
        var nextComp  = (await ped.Complementos.MaxAsync(x => (int?)x.Numero) ?? 0) + 1;
        var comps     = await ped.Complementos.ToListAsync();
        var disponibles = await ped.Disponibles.ToListAsync();
        var bocaFormas  = await ped.BocaFormas.ToListAsync();
        var cuentas   = await ped.Bocas.Select(b => b.Cuenta).ToListAsync();

        var idsActivos = new HashSet<int>();

        foreach (var tipo in paraPedido)
        {
            // Resolver la forma por su identidad real (Fae_ForPed.TIPDES = tipo.Id), NO
            // por el nombre. Al construir formas nuevas se usa, si cabe, el mismo codigo del
            // catalogo como codigo de forma; solo se cae al autogenerado si ese codigo lo
            // ocupa otra forma ligada a otro tipo.
            var id = ResolverIdForma(formas, tipo.Id);

            // Forma reservada: existe con familia D y sin tipo ligado; se reutiliza para este tipo.
            var formaOcupada = formas.FirstOrDefault(f => f.Numero == id);
            // Captured before the form is overwritten below: a form with family D and no linked
            // type counts as reserved, and once Tipdes is set that state would be lost.
            var esReservada  = formaOcupada is { Famili: "D", Tipdes: null };
            // Read before Tipdes is reassigned, so seeding can tell whether this form was already
            // linked to this same type.
            var tipdesPrevio = formaOcupada?.Tipdes;
            var famili       = NormalizarFamilia(tipo.Familia);

            var forma = formas.FirstOrDefault(f => f.Numero == id);
            if (forma is null)
            {
                forma = new FaeForpedFila { Numero = id, Exmult = "N", Usamult = "N", Activo = "S" };
                ped.Formas.Add(forma);
                formas.Add(forma);
            }

            forma.Nombre = tipo.Nombre;
            forma.Famili = famili;
            // Ligar por el campo TIPDES de la forma -> HACIENDA.TIPDES.
            forma.Tipdes = tipo.Id;
            forma.Activo = "S";
            forma.Usamult = tipo.EsMultiplo ? "S" : "N";
            forma.Multval = tipo.EsMultiplo ? tipo.Multiplo : 0;
            forma.Multmin = tipo.EsMultiplo ? tipo.Minimo : 0;
            // ORDEN fijo segun familia y numero de forma.
            forma.Orden = OrdenDe(famili, id);
            idsActivos.Add(id);

            // Forma reservada reutilizada: quitar sus complementos y redirigir los que apuntan a ella.
            if (esReservada) ReasignarHueco(ped, comps, id);

            // Forma nueva: habilitarla en MATRIZ (disponibles) y en todas las bocas. Si ya
            // existen para esa forma, no se duplican.
            if (formaOcupada is null)
            {
                // Only brand-new forms are enabled for sale days and outlets, so settings a user
                // changed on an existing form are left alone.
                nextDisp = HabilitarEnMatriz(ped, disponibles, id, nextDisp);
                nextBocaFor = HabilitarEnBocas(ped, bocaFormas, cuentas, id, nextBocaFor);
            }

            // Complementos iniciales, SOLO para tipos de despostada (Familia='D') y solo si
            // la forma no estaba ya ligada a este mismo tipo.
            if (famili == "D" && (tipdesPrevio == null || tipdesPrevio != tipo.Id))
            {
                // A form relinked from another type is seeded too, but the helper returns without
                // adding anything if the form already has complements as origin.
                nextComp = SembrarComplementosCatalogo(ped, comps, tipo, id, nextComp);
            }
        }

        // Formas que ya no estan en el catalogo: inactivar.
        foreach (var f in formas.Where(f => !idsActivos.Contains(f.Numero)))
        {
            // Forms are deactivated, never deleted, so their history and their complement rows
            // stay in place.
            f.Activo = "N";
        }

        // Tipos de despostada sin hueso: colgado CAR -> 7 segun merma.
        nextComp = AlinearCareColgado(ped, comps, paraPedido, formas, nextComp);

        // Saving only when something is tracked avoids a database round trip on a run that changes
        // nothing.
        if (ped.ChangeTracker.HasChanges())
            await ped.SaveChangesAsync();
    }

    /// <summary>
    /// Inactiva las formas ligadas al tipo, las desliga y quita los complementos que las
    /// tienen como origen o destino.
    /// </summary>
    public static async Task DesactivarPorTipoAsync(SabioDbContext.SabioDbContext db, int tipdes)
    {
        {
            // The returned context is disposed here, so this method has its own unit of work apart
            // from the caller's.
            await using var ped = FaePedidosContext.Desde(db);
            if (ped is null) return;

            var formas = await ped.Formas.Where(f => f.Tipdes == tipdes).ToListAsync();
            if (formas.Count == 0) return; // no esta ligada -> nada que hacer

            var ids = formas.Select(f => f.Numero).ToList();
            // Clearing Tipdes lets a later sync link the type again with fresh complements, since
            // seeding checks the previous link.
            foreach (var f in formas) { f.Activo = "N"; f.Tipdes = null; } // desliga la forma del tipo
            var comps = await ped.Complementos
                .Where(c => ids.Contains(c.Forori) || ids.Contains(c.Foralt))
                .ToListAsync();
            // Complements are removed in both directions so none is left pointing at an inactive
            // form.
            ped.Complementos.RemoveRange(comps);
            await ped.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Resuelve la forma de pedido que corresponde a un tipo. Prioridad: la forma ligada por
    /// Fae_ForPed.TIPDES (correcta aun tras un renombre). Si ninguna lo esta, se usa el mismo
    /// codigo del tipo como codigo de forma, salvo que ese codigo lo ocupe una forma ligada a
    /// otro tipo: entonces se toma el primer codigo libre desde 12.
    /// </summary>
    private static int ResolverIdForma(List<FaeForpedFila> formas, int tipdes)
    {
        var porTipdes = formas.FirstOrDefault(f => f.Tipdes == tipdes);
        if (porTipdes is not null) return porTipdes.Numero;

        var deMismoNumero = formas.FirstOrDefault(f => f.Numero == tipdes);
        // A form with the same number is reused when it is unlinked or already linked to this
        // type. Example: type 7 gets form 7 unless form 7 is linked to type 9.
        if (deMismoNumero is null || deMismoNumero.Tipdes is null || deMismoNumero.Tipdes == tipdes)
            return tipdes;

        // If that number is taken by another type, the first unused number from 12 up is chosen,
        // so type 7 with form 7 taken and forms 12 and 13 used gets 14.
        var id = 12;
        while (formas.Any(f => f.Numero == id))
            id++;
        return id;
    }

    /// <summary>
    /// Example: family C with form 3 gives 50, and family D with form 14 gives 44. M and Q share
    /// one value across all their forms.
    /// </summary>
    private static short OrdenDe(string famili, int id) => famili switch
    {
        "M" => 10,
        "Q" => 20,
        "C" => (short)(20 + id * 10),
        _   => (short)(30 + id)
    };

    private static string NormalizarFamilia(string? famili)
    {
        var f = (famili ?? string.Empty).Trim().ToUpperInvariant();
        // Null, blank or unknown families become D, so such types are treated as cuttings and get
        // seeded complements.
        return f is "M" or "Q" or "C" or "D" ? f : "D";
    }

    /// <summary>
    /// Prepara una forma reservada que se reutiliza para un tipo: quita los complementos
    /// que tienen la forma como origen y, para las formas 3, 4 y 5, redirige a su colgado
    /// los complementos que apuntan a ella (si el redirigido ya existe, se quita).
    /// </summary>
    private static void ReasignarHueco(FaePedidosContext ped, List<FaeForcompFila> comps, int id)
    {
        // Quitar los complementos propios de la forma reutilizada.
        foreach (var c in comps
            .Where(x => x.Forori == id)
            .ToList()) // copia: se modifica la lista y el contexto durante el recorrido
        {
            ped.Complementos.Remove(c);
            comps.Remove(c);
        }

        // Complementos que apuntan a ESTA forma (Foralt): se redirigen a su colgado.
        int? colgado = id switch
        {
            3 => 9, // Cabeza con Hueso
            4 => 8, // Costilla con hueso
            5 => 7, // Limpia
            _ => null
        };

        // Only forms 3, 4 and 5 have a target to redirect to; for any other form, complements
        // pointing at it stay as they are.
        if (colgado is null) return;

        foreach (var c in comps
            .Where(x => x.Foralt == id)
            .ToList()) // copia: se modifica la lista y el contexto durante el recorrido
        {
            // Redirecting a complement that already exists for the same origin and group would
            // create a duplicate, so that one is removed.
            var duplica = comps.Any(x => x.Forori == c.Forori && x.Grupo == c.Grupo && x.Foralt == colgado.Value);
            if (duplica)
            {
                ped.Complementos.Remove(c);
                comps.Remove(c);
                continue;
            }
            c.Foralt = colgado.Value;
        }
    }

    /// <summary>
    /// Habilita la forma en MATRIZ: copia los dias de semana habilitados para la forma 1
    /// (Fae_Disponibles). Si la forma 1 no tiene filas, se usa el dia 5. Los dias que la
    /// forma ya tiene no se duplican.
    /// </summary>
    private static int HabilitarEnMatriz(
        FaePedidosContext ped, List<FaeDispgloFila> disponibles, int formaId, int next)
    {
        var dias = disponibles
            .Where(d => d.Forped == 1)
            .Select(d => d.Diasem)
            .Distinct()
            .ToList();

        // Used only when form 1 has no enabled days, so the new form is enabled on at least one
        // day.
        if (dias.Count == 0) dias = [5]; // fallback explicito: viernes

        foreach (var dia in dias)
        {
            // Checked against the shared list, which already holds rows added earlier in this run,
            // so rerunning adds no duplicates.
            if (disponibles.Any(d => d.Forped == formaId && d.Diasem == dia)) continue;

            var nuevo = new FaeDispgloFila
            {
                Numero = next++,
                Diasem = dia,
                Forped = formaId
            };
            ped.Disponibles.Add(nuevo);
            disponibles.Add(nuevo);
        }

        return next;
    }

    /// <summary>
    /// Habilita la forma nueva en TODA boca (FORMABOCA), hayan pedido o no. Las bocas que
    /// ya la tienen no se duplican.
    /// </summary>
    private static int HabilitarEnBocas(
        FaePedidosContext ped, List<FaeBocaforFila> bocaFormas, List<int> cuentas, int formaId, int next)
    {
        foreach (var cuenta in cuentas)
        {
            // Every outlet account gets the form, including outlets that have never ordered.
            if (bocaFormas.Any(f => f.Cuenta == cuenta && f.Forped == formaId)) continue;

            var nuevo = new FaeBocaforFila
            {
                Numero = next++,
                Cuenta = cuenta,
                Forped = formaId
            };
            ped.BocaFormas.Add(nuevo);
            bocaFormas.Add(nuevo);
        }

        return next;
    }

    /// <summary>
    /// Siembra los complementos iniciales de una forma de despostada. No siembra si la
    /// forma ya tiene complementos como origen.
    ///   - Tipo con care (segun su nombre): COS -> 6.
    ///   - Sin care y con merma: COS -> 6 y CAR -> 7.
    ///   - Sin care y sin merma: nada.
    /// </summary>
    private static int SembrarComplementosCatalogo(
        FaePedidosContext ped, List<FaeForcompFila> comps, HaciendaTipoDesposteDTO tipo,
        int formaId, int next)
    {
        // A form that already has complements as origin is left untouched, so rules a user edited
        // are not overwritten.
        if (comps.Any(c => c.Forori == formaId)) return next;

        var care = HaciendaTipoDesposteDTO.IncluyeCareDesdeNombre(tipo.Nombre) == "S";

        if (care)
        {
            next = AgregarComp(ped, comps, formaId, "COS", 6, next);

            return next;
        }

        // Zero or negative shrinkage gets no complements at all.
        if (tipo.Merma <= 0)
            return next;

        next = AgregarComp(ped, comps, formaId, "COS", 6, next);
        return AgregarComp(ped, comps, formaId, "CAR", 7, next);
    }

    private static int AgregarComp(FaePedidosContext ped, List<FaeForcompFila> comps,
        int origen, string grupo, int alt, int next)
    {
        // An identical origin, group and target means no new row and no number used; the counter
        // comes back unchanged.
        if (comps.Any(c => c.Forori == origen && c.Grupo == grupo && c.Foralt == alt))
            return next;

        var nuevo = new FaeForcompFila
        {
            Numero = next++,
            Forori = origen,
            Grupo = grupo,
            Foralt = alt
        };
        ped.Complementos.Add(nuevo);
        comps.Add(nuevo);
        return next;
    }

    /// <summary>
    /// Para los tipos de despostada sin care con forma activa: quita los complementos CAR
    /// que no van a 7 y, si el tipo tiene merma, asegura el complemento CAR -> 7.
    /// Los tipos con care no se tocan.
    /// </summary>
    private static int AlinearCareColgado(FaePedidosContext ped, List<FaeForcompFila> comps,
        List<HaciendaTipoDesposteDTO> tipos, List<FaeForpedFila> formas, int next)
    {
        // Blank families are included here to match how NormalizarFamilia maps them to D, but
        // other unknown values that also map to D are skipped by this filter.
        foreach (var tipo in tipos.Where(t => t.Familia == "D" || string.IsNullOrWhiteSpace(t.Familia)))
        {
            var forma = formas.FirstOrDefault(f => f.Tipdes == tipo.Id && f.Activo == "S");
            if (forma is null)
                continue;

            if (HaciendaTipoDesposteDTO.IncluyeCareDesdeNombre(tipo.Nombre) == "S")
                continue;

            // The CAR group may point only to 7; any other CAR target is removed first, and 7 is
            // added back only when there is shrinkage.
            foreach (var c in comps
                .Where(x => x.Forori == forma.Numero && x.Grupo == "CAR" && x.Foralt != 7)
                .ToList())
            {
                ped.Complementos.Remove(c);
                comps.Remove(c);
            }

            if (tipo.Merma > 0)
                next = AgregarComp(ped, comps, forma.Numero, "CAR", 7, next);
        }

        return next;
    }
}
