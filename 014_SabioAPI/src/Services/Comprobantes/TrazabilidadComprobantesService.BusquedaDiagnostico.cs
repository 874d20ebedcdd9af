/*
 * Finds vouchers by number and explains in one sentence why an already built trace of vouchers
 * ends where it does. BuscarPorNumeroAsync opens a context for the resolved company alias and
 * first tries the formatted full-number pattern. Only if that finds nothing does it try a
 * substring pattern. BuscarPorPatronAsync gathers ids from the accounting and non-accounting
 * movement tables and turns them into nodes. Diagnosticar walks the trace's nodes and links
 * forward and backward from the consulted voucher to pick a sentence, and OtraRama may add a note
 * about a sibling branch of one of its antecedents.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.Trazabilidad;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Circuito completo de un comprobante: hacia atrás (originales y contraasiento),
    /// el mismo comprobante y hacia adelante (comprobantes que continuaron el
    /// circuito).
    /// </summary>
    public partial class TrazabilidadComprobantesService : ServiceErrorBase, ITrazabilidadComprobantesService
    {
        public async Task<List<TrazaNodoDTO>> BuscarPorNumeroAsync(
            string numero,
            string? compro = null,
            string? aliasEmpresa = null,
            CancellationToken cancellationToken = default)
        {
            string alias = ResolverAlias(aliasEmpresa);
            // An empty alias or a blank number returns an empty list before any context is
            // created.
            if (string.IsNullOrEmpty(alias) || string.IsNullOrWhiteSpace(numero))
            {
                return new List<TrazaNodoDTO>();
            }

            // The code is trimmed and upper-cased because the queries compare it against
            // Compro.ToUpper(). A blank code means no filter by voucher type.
            string? cod = string.IsNullOrWhiteSpace(compro) ? null : compro.Trim().ToUpperInvariant();
            using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

            // Primero el número completo con su formato; si no aparece, por
            // coincidencia parcial en cualquier parte del número.
            (int?, long)? partes = NumeroComprobante.Partes(numero);
            // When the number yields no parts, only the partial search below runs.
            if (partes.HasValue)
            {
                List<TrazaNodoDTO> exactos = await BuscarPorPatronAsync(
                        db, NumeroComprobante.PatronNrocom(partes.Value), cod, cancellationToken)
                    .ConfigureAwait(false);

                // Exact matches win outright, and the substring search is skipped.
                if (exactos.Count > 0)
                {
                    return exactos;
                }
            }

            // The untrimmed-free pattern is wrapped in % so the database matches the text anywhere
            // in Nrocom, under its own collation rules.
            List<TrazaNodoDTO> parecidos = await BuscarPorPatronAsync(
                    db, "%" + numero.Trim() + "%", cod, cancellationToken)
                .ConfigureAwait(false);

            string buscado = numero.Trim();
            // This keeps the nodes whose mapped, trimmed Nrocom contains the searched text,
            // ignoring case. If none qualify, the unfiltered candidates are still returned rather
            // than an empty list.
            List<TrazaNodoDTO> conNumero = parecidos
                .Where(n => n.Nrocom.Contains(buscado, StringComparison.OrdinalIgnoreCase))
                .ToList();

            return conNumero.Count > 0 ? conNumero : parecidos;
        }

        /// <summary>
        /// El patrón puede traer muchos comprobantes (cualquier serie, cualquier
        /// secuencia): se toman los más recientes de cada tabla, hasta el tope.
        /// </summary>
        private static async Task<List<TrazaNodoDTO>> BuscarPorPatronAsync(
            SabioDbContext.SabioDbContext db,
            string patron,
            string? cod,
            CancellationToken cancellationToken)
        {
            // Each table is capped at MaxCandidatos separately, newest first. The combined result
            // can therefore hold up to twice that many ids.
            List<int> contables = await db.Movcontables
                .AsNoTracking()
                .Where(m => m.Nrocom != null
                    && EF.Functions.Like(m.Nrocom, patron)
                    && (cod == null || m.Compro.ToUpper() == cod))
                .OrderByDescending(m => m.Fecha)
                .Take(MaxCandidatos)
                .Select(m => m.Asient)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            List<int> noContables = await db.Movnocontables
                .AsNoTracking()
                .Where(m => m.Nrocom != null
                    && EF.Functions.Like(m.Nrocom, patron)
                    && (cod == null || m.Compro.ToUpper() == cod))
                .OrderByDescending(m => m.Fecha)
                .Take(MaxCandidatos)
                .Select(m => m.Numint)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            var nodos = new List<TrazaNodoDTO>();

            // A table with no ids is not read.
            if (contables.Count > 0)
            {
                nodos.AddRange(await LeerNodosAsync(db, contables, TablaContables, cancellationToken).ConfigureAwait(false));
            }

            if (noContables.Count > 0)
            {
                nodos.AddRange(await LeerNodosAsync(db, noContables, TablaNoContables, cancellationToken).ConfigureAwait(false));
            }

            // Each table's batch was only ordered within itself, so the merged list is sorted
            // again, newest first.
            return nodos.OrderByDescending(n => n.Fecha).ToList();
        }

        private static async Task<TrazaNodoDTO?> LeerNodoAsync(
            SabioDbContext.SabioDbContext db, int asient, string? tabla)
        {
            // Rows are matched by asient. When no tabla is given, the first matching row is taken,
            // whichever table it belongs to.
            IQueryable<V_Comprobantes_BaseModel> consulta = db.V_Comprobantes_Base.AsNoTracking()
                .Where(v => v.Asient == asient);
            if (!string.IsNullOrWhiteSpace(tabla))
            {
                consulta = consulta.Where(v => v.Tabla == tabla);
            }

            V_Comprobantes_BaseModel? fila = await consulta.FirstOrDefaultAsync().ConfigureAwait(false);
            return fila == null ? null : MapearNodo(fila);
        }

        private static TrazaNodoDTO MapearNodo(V_Comprobantes_BaseModel v)
        {
            // A sign of "-", after trimming, marks the voucher as outgoing, so both amounts are
            // negated. For example, Total 100 with Signo " -" gives Monto -100. Null amounts
            // become 0.
            bool saliente = string.Equals(v.Signo?.Trim(), "-", StringComparison.Ordinal);
            decimal total = v.Total ?? 0m;
            decimal saldo = v.Saldo ?? 0m;

            // Tabla is upper-cased so the keys built from it compare consistently. Contra is kept
            // only when it is positive, so 0 becomes null.
            return new TrazaNodoDTO
            {
                Asient = v.Asient ?? 0,
                Tabla = (v.Tabla ?? string.Empty).Trim().ToUpperInvariant(),
                Compro = v.Compro?.Trim() ?? string.Empty,
                Nrocom = v.Nrocom?.Trim() ?? string.Empty,
                Fecha = v.Fecha ?? DateTime.MinValue,
                Nombre = v.Nomcta?.Trim() ?? string.Empty,
                Monto = saliente ? -total : total,
                Saldo = saliente ? -saldo : saldo,
                Anulado = v.Fecanu.HasValue,
                Estado = v.Nomest?.Trim(),
                Observ = v.Observ?.Trim(),
                Contra = (v.Contra != null && v.Contra > 0) ? v.Contra : null
            };
        }

        /// <summary>
        /// Por qué el circuito se cierra ahí y no más. Se construye a partir
        /// de los datos (no del texto de la pregunta), por eso sirve también
        /// para una factura de venta y no solo para un recibo de cobranza.
        /// </summary>
        private static string Diagnosticar(TrazabilidadComprobanteDTO t)
        {
            TrazaNodoDTO? raiz = t.Consultado;
            // Without a consulted node there is nothing to diagnose.
            if (raiz == null)
            {
                return null;
            }

            // An annulled root takes precedence over every other diagnosis.
            if (raiz.Anulado)
            {
                return raiz.Compro + " " + raiz.Nrocom + " está anulado: el circuito se cortó ahí.";
            }

            string claveRaiz = TrazaRecorrido.Clave(raiz.Asient, raiz.Tabla);
            // Nodes are indexed by the asient and tabla key, case-insensitively. Duplicate keys
            // keep their first node.
            var porClave = t.Nodos
                .GroupBy(n => TrazaRecorrido.Clave(n.Asient, n.Tabla), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var seguidos = TrazaRecorrido.Alcanzables(t, raiz.Asient, raiz.Tabla, haciaAdelante: true);
            var atras = TrazaRecorrido.Alcanzables(t, raiz.Asient, raiz.Tabla, haciaAdelante: false);

            // Reachable keys that have no node in the trace are dropped.
            var arriba = seguidos.Where(porClave.ContainsKey).Select(k => porClave[k]).ToList();
            var abajo = atras.Where(porClave.ContainsKey).Select(k => porClave[k]).ToList();

            // Nothing follows the root. The sentence mentions its balance, formatted with two
            // decimals, only when the balance is not zero.
            if (arriba.Count == 0)
            {
                string linea = raiz.Saldo != 0
                    ? $"{raiz.Compro} {raiz.Nrocom} no continuó en ningún comprobante y sigue con saldo {raiz.Saldo:N2}."
                    : raiz.Compro + " " + raiz.Nrocom + " no continuó en ningún comprobante.";

                if (abajo.Count == 0)
                {
                    return linea;
                }

                // El origen es el antecedente sin entrada propia; ante empate,
                // el más antiguo.
                HashSet<string> conEntrada = t.Vinculos
                    .Select(v => TrazaRecorrido.Clave(v.HastaAsient, v.HastaTabla))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Antecedents that are not the target of any link sort first, because 0 comes
                // before 1. Ties go to the oldest date. For example, an older antecedent with an
                // incoming link loses to a newer one with none.
                TrazaNodoDTO origen = abajo
                    .OrderBy(n => conEntrada.Contains(TrazaRecorrido.Clave(n.Asient, n.Tabla)) ? 1 : 0)
                    .ThenBy(n => n.Fecha)
                    .First();

                linea = raiz.Saldo != 0
                    ? $"{raiz.Compro} {raiz.Nrocom} viene de {origen.Compro} {origen.Nrocom}, no continuó en ningún comprobante y sigue con saldo {raiz.Saldo:N2}."
                    : $"{raiz.Compro} {raiz.Nrocom} viene de {origen.Compro} {origen.Nrocom} y no continuó en ningún comprobante.";

                // OtraRama adds a note about a sibling branch, or an empty string when there is
                // none.
                return linea + OtraRama(t, porClave, claveRaiz, atras);
            }

            // The ends of the chain are forward nodes from which no link departs.
            var cierres = arriba.Where(n => !t.Vinculos.Any(
                v => v.DesdeAsient == n.Asient && string.Equals(v.DesdeTabla, n.Tabla, StringComparison.OrdinalIgnoreCase))).ToList();
            var pendiente = cierres.Where(n => n.Saldo != 0 && !n.Anulado).ToList();

            if (pendiente.Count > 0)
            {
                // The pending end reported is the first one in the order in which Alcanzables
                // produced the forward keys.
                TrazaNodoDTO ultimo = pendiente[0];

                return $"El circuito llega hasta {ultimo.Compro} {ultimo.Nrocom}, que todavía tiene saldo {ultimo.Saldo:N2}: falta cobrarlo.";
            }

            // The root together with everything reachable forward from it.
            HashSet<string> propios = seguidos.Append(claveRaiz).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A partial link leaving any of these vouchers means some lines did not carry over,
            // even though no balance is left.
            var huerfanos = t.Vinculos.Where(
                v => v.Parcial && propios.Contains(TrazaRecorrido.Clave(v.DesdeAsient, v.DesdeTabla))).ToList();

            if (huerfanos.Count > 0)
            {
                return "Siguió en parte: no todos los renglones pasaron a cada comprobante.";
            }

            return "El circuito está completo: no quedó saldo ni eslabones sueltos.";
        }

        /// <summary>
        /// Busca, entre los antecedentes del comprobante consultado, uno del que
        /// el circuito haya seguido por otra rama que no pasa por él.
        /// </summary>
        private static string OtraRama(
            TrazabilidadComprobanteDTO t,
            Dictionary<string, TrazaNodoDTO> porClave,
            string claveRaiz,
            HashSet<string> atrasClaves)
        {
            // cercania al comprobante pedido: ante varios antecedentes, se prueba
            // primero el más cercano.
            Dictionary<string, int> cercania = TrazaRecorrido.Distancias(t, claveRaiz, haciaAdelante: false);

            // Antecedents are tried nearest first. Keys with no recorded distance go last.
            foreach (string claveAnte in atrasClaves.OrderBy(k => cercania.TryGetValue(k, out int d) ? d : int.MaxValue))
            {
                // A key without a node in the trace cannot be described, so it is skipped.
                if (!porClave.TryGetValue(claveAnte, out TrazaNodoDTO? ante))
                {
                    continue;
                }

                // excluye la raíz y los antecedentes: solo cuenta lo que salió
                // por otro lado.
                List<TrazaNodoDTO> otra = TrazaRecorrido.Alcanzables(t, ante.Asient, ante.Tabla, haciaAdelante: true)
                    .Where(k => !atrasClaves.Contains(k) && !string.Equals(k, claveRaiz, StringComparison.OrdinalIgnoreCase) && porClave.ContainsKey(k))
                    .Select(k => porClave[k])
                    .OrderBy(n => n.Fecha)
                    .ToList();

                // An antecedent with no other branch leads to the next nearest one.
                if (otra.Count == 0)
                {
                    continue;
                }

                string lista = string.Join(", ", otra.Select(n => n.Compro + " " + n.Nrocom
                    + (n.Anulado ? " (anulado)" : $" (saldo {n.Saldo:N2})")));

                // Annulled vouchers do not count as remaining balance, even if their Saldo is not
                // zero.
                bool aunQueda = otra.Any(n => n.Saldo != 0 && !n.Anulado);

                // The text starts with a space because it is appended directly after the sentence
                // built in Diagnosticar.
                return $" Pero {ante.Compro} {ante.Nrocom}, del que sale, siguió por otra rama: {lista}."
                     + (aunQueda ? " Esa rama todavía tiene saldo." : " Esa rama no dejó saldo.");
            }

            // When no antecedent branched off, an empty string leaves the caller's sentence
            // unchanged.
            return string.Empty;
        }
    }
}
