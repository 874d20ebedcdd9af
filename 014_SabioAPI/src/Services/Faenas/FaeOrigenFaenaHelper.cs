using Microsoft.EntityFrameworkCore;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

/// <summary>
/// Resolución del día de faena por (cuenta, día la semana, forma), sobre «Estado
/// Orientativo de Faenas por Día» (<see cref="FaeOrifaeFila"/>).
///
/// Precedencia del sugerido: fila manual (lo que el pedido usa) &gt; cronograma
/// &gt; la semana entera del global dispgl. Si nunca se guardaron los días de faena
/// de la semana, se asumen los días 1, 2 y 3.
///
/// Modelo «día la semana ⇒ día de faena»: cada (cuenta, día la semana, forma) tiene
/// exactamente UN día de faena, y no todos los días la semana son de faena. El sugerido se
/// ajusta a un día de faena de la semana (<see cref="PedidoPlantaCalculator.AjustarDiaFaena"/>).
/// </summary>
internal static class FaeOrigenFaenaHelper
{
   /// <summary>
   /// Resolución idempotente que corre al recargar.
   ///
   /// <list type="number">
   ///   <item>Junta las 3 fuentes de <c>diafae</c> sugerido — manual &gt; cronograma &gt;
   ///         global dispgl — y corrige a un día de faena de la semana
   ///         (<see cref="PedidoPlantaCalculator.AjustarDiaFaena"/>).</item>
   ///   <item>Purga <b>SIEMPRE</b> la semana: también filas viejas de bocas dadas de baja.</item>
   /// </list>
   /// </summary>
   public static async Task ResolverAsync(FaePedidosContext ped, int semana, IReadOnlyList<short> diasFaena)
   {
      var validos = diasFaena.Where(d => d >= 1 && d <= 5).ToHashSet();
      var cro = await ped.Cronogramas.AsNoTracking().ToListAsync();
      var glo = await ped.Disponibles.AsNoTracking().ToListAsync();
      // Only points with Activo "S" get rebuilt rows.
      var bocas = await ped.Bocas.AsNoTracking().Where(b => b.Activo == "S").Select(b => b.Cuenta).ToListAsync();

      var manuales = await ped.OrigenesFaena.Where(o => o.Semana == semana).ToListAsync();
      // If several rows share a key, the first one wins.
      var manualPorClave = manuales
         .GroupBy(o => (o.Cuenta, o.Diasem, o.Forped)).ToDictionary(g => g.Key, g => g.First());
      var croPorBoca = cro.GroupBy(c => c.Cuenta).ToDictionary(g => g.Key, g => g.ToList());

      // Sugerido: manual (lo que el pedido usa) > cronograma ("días de pedidos y faenas") >
      // global (la semana entera del día de pedido). Cada uno corregido a un día de faena de
      // la semana: «día la semana ⇒ día de faena». Esta tabla solo nutre ese sugerido.
      var nuevas = new List<FaeOrifaeFila>();
      foreach (var cuenta in bocas)
      {
         // A point's schedule replaces the global list only when it has at least one schedule row.
         // The global source carries no day, so a point without a schedule keeps only its manual
         // days. Example: a global row (2, 7) with no manual row gives a suggested day only if
         // AjustarDiaFaena supplies one.
         IEnumerable<(short Diasem, int Forped, short? Diafae)> fuente = croPorBoca.TryGetValue(cuenta, out var cb) && cb.Count > 0
            ? cb.Select(c => (c.Diasem, c.Forped, c.Diafae))
            : glo.Select(g => (g.Diasem, g.Forped, (short?)null));
         // Weekdays outside 1..5, forms of 0 or less, and repeated (weekday, form) pairs are
         // skipped, so each point gets at most one row per pair.
         foreach (var (Diasem, Forped, Diafae) in fuente
                     .Where(c => c.Diasem >= 1 && c.Diasem <= 5 && c.Forped > 0)
                     .DistinctBy(c => (c.Diasem, c.Forped)))
         {
            short? esperado = null;
            // A manual row counts only if its day is in 1..5. Otherwise the schedule day, if any,
            // is used.
            if (manualPorClave.TryGetValue((cuenta, Diasem, Forped), out var man) && man.Diafae is >= 1 and <= 5)
               esperado = man.Diafae;
            else if (Diafae is >= 1 and <= 5)
               esperado = Diafae;
            // The chosen day, possibly null, is always passed through AjustarDiaFaena with the
            // week's valid days.
            esperado = PedidoPlantaCalculator.AjustarDiaFaena(esperado, validos);
            nuevas.Add(new FaeOrifaeFila { Semana = semana, Cuenta = cuenta, Diasem = Diasem, Forped = Forped, Diafae = esperado });
         }
      }

      // Every stored row of the week is removed, including rows of inactive delivery points, which
      // get no new row. Manual days survive only through manualPorClave, which is built before
      // this removal.
      ped.OrigenesFaena.RemoveRange(manuales);
      // The removal is saved before the next Numero is read and the new rows are added.
      await ped.SaveChangesAsync();
      var prox = await FaePedidosContext.ProximoAsync(ped.OrigenesFaena, x => x.Numero);
      foreach (var n in nuevas)
      {
         n.Numero = prox++;
         ped.OrigenesFaena.Add(n);
      }
      await ped.SaveChangesAsync();
   }

   /// <summary>
   /// Huecos del «Estado Orientativo de Faenas por Día»: (cuenta, día de entrega, forma) de la
   /// semana sin día de faena, con el nombre de la boca y de la forma y el sugerido del
   /// cronograma (<see cref="FaePedidosContext.OrigenesFaena"/>, <see cref="FaeOrifaeFila"/>).
   /// </summary>
   public static async Task<List<FaenaOrigenHuecoDTO>> ListarHuecosAsync(FaePedidosContext ped, SabioDbContext.SabioDbContext db, int semana)
   {
      var filas = await ped.OrigenesFaena.AsNoTracking()
         .Where(o => o.Semana == semana && o.Diafae == null).ToListAsync();
      if (filas.Count == 0)
         return new List<FaenaOrigenHuecoDTO>();

      var cuentas = filas.Select(f => f.Cuenta).Distinct().ToList();
      // Points missing from Cuentas fall back to "Cuenta n" when sorting and displaying.
      var nombres = await db.Cuentas.AsNoTracking()
         .Where(c => cuentas.Contains(c.Numint))
         .ToDictionaryAsync(c => c.Numint, c => c.Nombre.Trim());
      var formas = await ped.Formas.AsNoTracking()
         .ToDictionaryAsync(f => f.Numero, f => f.Nombre.Trim());
      // Sugerido del cronograma («días de pedidos y faenas»): cuenta+día+forma ⇒ día de faena.
      // Lo muestra la fila del hueco como la sugerencia, sin volcarla a orifae.diafae.
      var cro = await ped.Cronogramas.AsNoTracking()
         .Where(c => cuentas.Contains(c.Cuenta)).ToListAsync();
      // This value is only shown as a suggestion, and it is not adjusted to the week's days.
      var croSug = cro.GroupBy(c => (c.Cuenta, c.Diasem, c.Forped))
                      .ToDictionary(g => g.Key, g => g.First().Diafae);

      return filas
         .OrderBy(f => nombres.GetValueOrDefault(f.Cuenta, $"Cuenta {f.Cuenta}"))
         // el día 1 va al final del orden
         .ThenBy(f => f.Diasem == 1 ? 6 : f.Diasem)
         .ThenBy(f => f.Forped)
         .Select(f => new FaenaOrigenHuecoDTO
         {
            Cuenta = f.Cuenta,
            NombreBoca = nombres.GetValueOrDefault(f.Cuenta, $"Cuenta {f.Cuenta}"),
            DiaEntrega = f.Diasem,
            Forma = f.Forped,
            NombreForma = formas.GetValueOrDefault(f.Forped, $"Forma {f.Forped}"),
            DiaFaenaSugerido = croSug.GetValueOrDefault((f.Cuenta, f.Diasem, f.Forped)),
            DiaFaena = f.Diafae,
         })
         .ToList();
   }

   /// <summary>
   /// Graba los días de faena de la matriz de huecos en las filas ya existentes de la tabla
   /// «Estado Orientativo» (un día de la semana por fila, nunca se duplica). El día de faena
   /// debe ser un día de faena de la semana marcada; los huecos que siguen sin día no se tocan.
   /// <para/>
   /// Devuelve el texto del error de validación («» = OK); el consumidor lo adapta a su
   /// codigo.
   /// </summary>
   public static async Task<string> GuardarHuecosAsync(
      FaePedidosContext ped,
      int semana,
      IReadOnlyList<short> diasFaena,
      IReadOnlyList<FaenaOrigenHuecoDTO> origenes)
   {
      var validos = diasFaena.Where(d => d >= 1 && d <= 5).ToHashSet();
      // With no slaughter day in 1..5 nothing can be checked, so no day is saved.
      if (validos.Count == 0)
         return "Marcá al menos un día de faena en la semana.";

      var existentes = await ped.OrigenesFaena
         .Where(o => o.Semana == semana).ToListAsync();
      var porClave = existentes.GroupBy(o => (o.Cuenta, o.Diasem, o.Forped))
                               .ToDictionary(g => g.Key, g => g.First());

      foreach (var o in origenes)
      {
         // Entries without a valid day are skipped, so an existing row keeps its stored day.
         // Saving for a single point clears such rows instead.
         if (o.DiaFaena is >= 1 and <= 5)
         {
            if (!validos.Contains(o.DiaFaena.Value))
               return $"{PedidoMediasCalculator.NombreDia(o.DiaFaena.Value)} no es un día de faena de esta semana.";

            // Entries whose key has no row in the week are ignored. This method only updates rows
            // and never inserts.
            if (porClave.TryGetValue((o.Cuenta, o.DiaEntrega, o.Forma), out var fila))
               fila.Diafae = o.DiaFaena; // solo se marca: el día de entrega no se recrea
         }
      }
      // A validation error returns before this save, so none of the earlier changes in the loop
      // are written.
      await ped.SaveChangesAsync();
      return string.Empty;
   }

   /// <summary>
   /// Días de faena de la semana: la tabla «Días de faena»; días sueltos (1..5), tolerante
   /// a un pasado sin normalizar. Si nunca se guardó, se asumen los días 1, 2 y 3.
   /// </summary>
   public static async Task<List<short>> LeerDiasFaenaAsync(FaePedidosContext ped, int semana)
   {
      var dias = await ped.SemFaenas.AsNoTracking()
         .Where(f => f.Semana == semana)
         .Select(f => f.Diasem)
         .ToListAsync();
      var validos = dias.Where(d => d >= 1 && d <= 5).Distinct().OrderBy(d => d).ToList();
      // If the week has no stored day in 1..5, days 1, 2 and 3 are returned, so callers never get
      // an empty list from here.
      return validos.Count > 0 ? validos : new List<short> { 1, 2, 3 };
   }

   /// <summary>
   /// Lee las filas de la tabla de orígenes de una boca (semana + cuenta) y arma los ítems de
   /// la matriz «origen de faena»: lo guardado (fila ya existente) gana; si falta, el sugerido
   /// del cronograma. Ambos se ajustan a un día de faena de la semana
   /// (<see cref="PedidoPlantaCalculator.AjustarDiaFaena"/>).
   ///
   /// <paramref name="formasPorDia"/>: formas del pedido de cada día la semana.
   /// </summary>
   public static async Task<List<PedidoDisponibleDTO>> LeerOrigenesBocaAsync(
      FaePedidosContext ped,
      int semana,
      int cuenta,
      IReadOnlyList<short> diasFaena,
      Dictionary<short, List<int>> formasPorDia)
   {
      var validos = diasFaena.Where(d => d >= 1 && d <= 5).ToHashSet();

      var cro = await ped.Cronogramas.AsNoTracking()
         .Where(c => c.Cuenta == cuenta).ToListAsync();
      var croSug = cro.GroupBy(c => (c.Diasem, c.Forped))
                      .ToDictionary(g => g.Key, g => g.First().Diafae);

      var ifix = await ped.OrigenesFaena.AsNoTracking()
         .Where(o => o.Semana == semana && o.Cuenta == cuenta).ToListAsync();
      var fijas = ifix.GroupBy(o => (o.Diasem, o.Forped))
                      .ToDictionary(g => g.Key, g => g.First());

      var items = new List<PedidoDisponibleDTO>();
      // Items are built only for the weekdays and forms passed in, so stored rows for other forms
      // are not returned.
      foreach (var (dia, lista) in formasPorDia)
         foreach (var forped in lista.Distinct())
         {
            short? sugerido = null;
            // A saved day in 1..5 wins over the schedule. A saved null falls through to the
            // schedule suggestion.
            if (fijas.TryGetValue((dia, forped), out var fila) && fila.Diafae is >= 1 and <= 5)
               sugerido = fila.Diafae;
            else if (croSug.TryGetValue((dia, forped), out var s) && s is >= 1 and <= 5)
               sugerido = s;
            sugerido = PedidoPlantaCalculator.AjustarDiaFaena(sugerido, validos);

            items.Add(new PedidoDisponibleDTO { DiaSemana = dia, Forma = forped, DiaFaena = sugerido });
         }
      return items;
   }

   /// <summary>
   /// Persistencia de la matriz «origen de faena» de una boca: update-if-exists +
   /// insert-if-missing, sin borrado físico (los ítems sin día de faena válido no se borran,
   /// se vuelcan a diafae null). Devuelve el texto del error de validación («» = OK); el
   /// consumidor lo adapta a su código. El día de faena se valida contra los días de faena de
   /// la semana marcada.
   /// </summary>
   public static async Task<string> GuardarOrigenesBocaAsync(
      FaePedidosContext ped,
      int semana,
      int cuenta,
      IReadOnlyList<short> diasFaena,
      IReadOnlyList<PedidoDisponibleDTO> origenes)
   {
      var validos = diasFaena.Where(d => d >= 1 && d <= 5).ToHashSet();
      // With no slaughter day in 1..5 nothing can be checked, so no day is saved.
      if (validos.Count == 0)
         return "Esta semana no tiene días de faena.";

      var existentes = await ped.OrigenesFaena
         .Where(o => o.Semana == semana && o.Cuenta == cuenta).ToListAsync();
      var porClave = existentes.GroupBy(o => (o.Diasem, o.Forped))
                               .ToDictionary(g => g.Key, g => g.First());
      // The numbers taken here are incremented once per insert, so new rows get consecutive
      // numbers.
      var prox = await FaePedidosContext.ProximoAsync(ped.OrigenesFaena, x => x.Numero);

      // Entries with a weekday outside 1..5 or a form of 0 or less are dropped silently, not
      // reported as errors.
      foreach (var o in origenes.Where(o => o.DiaSemana >= 1 && o.DiaSemana <= 5 && o.Forma > 0))
      {
         // A missing or out-of-range day clears an existing row to null but never inserts one.
         // Only rows with a real day are created.
         if (o.DiaFaena is >= 1 and <= 5)
         {
            if (!validos.Contains(o.DiaFaena.Value))
               return $"{PedidoMediasCalculator.NombreDia(o.DiaFaena.Value)} no es un día de faena de esta semana.";

            if (porClave.TryGetValue((o.DiaSemana, o.Forma), out var fila))
               fila.Diafae = o.DiaFaena;   // update-if-exists
            else   // insert mínimo: no se crean filas «sin»
               ped.OrigenesFaena.Add(new FaeOrifaeFila
               {
                  Numero = prox++,
                  Semana = semana,
                  Cuenta = cuenta,
                  Diasem = o.DiaSemana,
                  Forped = o.Forma,
                  Diafae = o.DiaFaena
               });
         }
         else if (porClave.TryGetValue((o.DiaSemana, o.Forma), out var sinDia))
            sinDia.Diafae = null;   // volver a «sin»
      }

      await ped.SaveChangesAsync();
      return string.Empty;
   }
}
