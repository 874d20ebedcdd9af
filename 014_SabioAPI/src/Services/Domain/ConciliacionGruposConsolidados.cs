/*
 * Groups unmatched bank-statement movements and ERP bank-book rows where several entries on one
 * side add up exactly, to the cent, to one entry on the other. It first covers ERP rows, largest
 * first, with several same-direction bank movements. It then covers each remaining bank movement
 * with several ERP rows. Entries used in a group are removed from the working lists, so none joins
 * two groups. Candidates are filtered by a date predicate, sorted nearest date first, and passed
 * as cents to a bounded backtracking subset search.
 */
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services.Domain;

public sealed record ConciliacionGrupoConsolidado(
    bool VariasDelBanco,
    IReadOnlyList<MovimientoExtractoDTO> Banco,
    IReadOnlyList<LibroBancoFilaDTO> Erp);

public static class ConciliacionGruposConsolidados
{
    /// <summary>
    /// Only the 18 candidates nearest in date, with larger amounts first on ties, reach the subset
    /// search; a match needing others is missed.
    /// </summary>
    private const int MaxCandidatas = 18;
    /// <summary>
    /// Caps the recursive calls per subset search; once exceeded, the search returns no group even
    /// if an exact combination exists.
    /// </summary>
    private const int PresupuestoNodos = 50_000;

    public static List<ConciliacionGrupoConsolidado> Buscar(
        IReadOnlyList<MovimientoExtractoDTO> bancoSinMatch, IReadOnlyList<LibroBancoFilaDTO> erpSinMatch)
        => Buscar(bancoSinMatch, erpSinMatch, DentroDeLaVentana, DentroDeLaVentana);

    /// <summary>
    /// Takes the proximity predicates as parameters, so the date rule can be replaced; the public
    /// overload passes the five-day window for both phases.
    /// </summary>
    internal static List<ConciliacionGrupoConsolidado> Buscar(
        IReadOnlyList<MovimientoExtractoDTO> bancoSinMatch, IReadOnlyList<LibroBancoFilaDTO> erpSinMatch,
        Func<MovimientoExtractoDTO, LibroBancoFilaDTO, bool> cercaVariasDelBanco,
        Func<MovimientoExtractoDTO, LibroBancoFilaDTO, bool> cercaUnaDelBanco)
    {
        var grupos = new List<ConciliacionGrupoConsolidado>();
        if (bancoSinMatch.Count == 0 || erpSinMatch.Count == 0) return grupos;

        // Solo entran los movimientos con fecha e importe positivo.
        var banco = bancoSinMatch.Where(m => m.Fecha.HasValue && Importe(m) > 0).ToList();
        var erp = erpSinMatch.Where(f => Importe(f) > 0).ToList();

        // Muchas del banco contra una ERP.
        foreach (var erpFila in erp.OrderByDescending(Importe).ToList())
        {
            // A debit row only pairs with debit movements. Candidates must be strictly below the
            // target, so any match needs two or more entries.
            bool esDebito = erpFila.Debe > 0;
            // The due date is used when present, otherwise the posting date.
            var fechaErp = (erpFila.FecVen ?? erpFila.FecAsi).Date;
            long objetivo = Centavos(Importe(erpFila));

            var candidatas = banco
                .Where(m => (m.Debito > 0) == esDebito && Centavos(Importe(m)) < objetivo
                            && cercaVariasDelBanco(m, erpFila))
                .OrderBy(m => Math.Abs((m.Fecha!.Value.Date - fechaErp).Days))
                .ThenByDescending(Importe)
                .Take(MaxCandidatas)
                .ToList();

            var elegidos = SubconjuntoQueSuma(candidatas.Select(m => Centavos(Importe(m))).ToList(), objetivo);
            if (elegidos == null) continue;

            var delBanco = elegidos.Select(i => candidatas[i]).OrderBy(m => m.Indice).ToList();
            grupos.Add(new ConciliacionGrupoConsolidado(true, delBanco, [erpFila]));
            // The removed movements cannot join later ERP rows or the second phase.
            banco.RemoveAll(delBanco.Contains);
            // Removing here is allowed because the loop walks a ToList copy, not erp itself.
            erp.Remove(erpFila);
        }

        // Una del banco contra muchas ERP.
        foreach (var movBanco in banco.OrderByDescending(Importe).ToList())
        {
            bool esDebito = movBanco.Debito > 0;
            var fechaBanco = movBanco.Fecha!.Value.Date;
            long objetivo = Centavos(Importe(movBanco));

            var candidatas = erp
                .Where(f => (f.Debe > 0) == esDebito && Centavos(Importe(f)) < objetivo
                            && cercaUnaDelBanco(movBanco, f))
                .OrderBy(f => Math.Abs(((f.FecVen ?? f.FecAsi).Date - fechaBanco).Days))
                .ThenByDescending(Importe)
                .Take(MaxCandidatas)
                .ToList();

            var elegidos = SubconjuntoQueSuma(candidatas.Select(f => Centavos(Importe(f))).ToList(), objetivo);
            if (elegidos == null) continue;

            // ERP rows are sorted by date only for the group's output order.
            var delErp = elegidos.Select(i => candidatas[i]).OrderBy(f => f.FecVen ?? f.FecAsi).ToList();
            grupos.Add(new ConciliacionGrupoConsolidado(false, [movBanco], delErp));
            erp.RemoveAll(delErp.Contains);
        }

        return grupos;
    }

    // ¿Algún subconjunto de los valores da exactamente el objetivo? Devuelve los índices elegidos
    // (de al menos 2) o null. Backtracking sobre los valores ordenados de mayor a menor, con poda
    // por la suma restante y un presupuesto de nodos.
    private static List<int>? SubconjuntoQueSuma(List<long> valores, long objetivo)
    {
        if (valores.Count < 2 || valores.Sum() < objetivo) return null;
        // The indices are sorted by value, largest first, so big amounts are tried early.
        var orden = Enumerable.Range(0, valores.Count).OrderByDescending(i => valores[i]).ToArray();
        var resto = new long[orden.Length + 1];
        // resto[i] is the sum of the sorted values from position i on. For example, values 300,
        // 500, 200 give orden 1, 0, 2 and resto 1000, 500, 200, 0.
        for (int i = orden.Length - 1; i >= 0; i--) resto[i] = resto[i + 1] + valores[orden[i]];

        var elegidos = new List<int>();
        int nodos = 0;

        bool Buscar(int desde, long falta)
        {
            if (falta == 0) return elegidos.Count >= 2;
            // Prunes when the values left cannot reach falta; each call past this check counts
            // toward the budget.
            if (desde >= orden.Length || resto[desde] < falta || ++nodos > PresupuestoNodos) return false;
            for (int i = desde; i < orden.Length; i++)
            {
                long v = valores[orden[i]];
                // Skipping values above falta keeps falta from going negative.
                if (v > falta) continue;
                elegidos.Add(orden[i]);
                if (Buscar(i + 1, falta - v)) return true;
                elegidos.RemoveAt(elegidos.Count - 1);
                // Stops the loop as soon as the budget is spent, so the failure unwinds without
                // trying more values.
                if (nodos > PresupuestoNodos) return false;
            }
            return false;
        }

        // The indices point into valores, not orden, and appear in descending value order.
        return Buscar(0, objetivo) ? elegidos : null;
    }

    private static bool DentroDeLaVentana(MovimientoExtractoDTO m, LibroBancoFilaDTO f)
        => m.Fecha.HasValue && Math.Abs((m.Fecha.Value.Date - (f.FecVen ?? f.FecAsi).Date).Days) <= 5;

    private static decimal Importe(MovimientoExtractoDTO m) => m.Debito > 0 ? m.Debito : m.Credito;

    private static decimal Importe(LibroBancoFilaDTO f) => f.Debe > 0 ? f.Debe : f.Haber;

    /// <summary>
    /// Rounds to whole cents away from zero before comparing. For example, 10.005 becomes 1001 and
    /// 10.004 becomes 1000.
    /// </summary>
    private static long Centavos(decimal importe) => (long)Math.Round(importe * 100m, MidpointRounding.AwayFromZero);
}
