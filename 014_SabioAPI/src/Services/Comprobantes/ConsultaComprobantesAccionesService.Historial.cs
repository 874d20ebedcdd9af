/*
 * Builds the history view of a queried voucher from a list of step lines (pasos) and a trace chain
 * (cadena), and also supplies small formatting and logging helpers. Steps are identified by the
 * pair asient plus table, compared trimmed and case-insensitively through TablasIguales and
 * ClavePaso. AsegurarConsultadoEnPasos guarantees the queried voucher appears as a step, and
 * ArmarVinculosHistorial turns chain links and loose steps into deduplicated source-to-destination
 * links. RecalcularSaltosDesdeOrigen then runs a breadth-first walk over those links to number
 * each step's distance from an origin. FusionarAplicaciones and CompletarTipcomAplicacionesAsync
 * fill gaps in step lines from extra data and from voucher definitions.
 */
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.Comprobantes.Trazabilidad;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{
    private static void AsegurarConsultadoEnPasos(
        List<ComprobanteAplicacionLineaDTO> pasos,
        TrazabilidadComprobanteDTO? cadena,
        int asient,
        string tabla)
    {
        // If any step is already flagged as queried, nothing is appended, even when that step has
        // a different asient or table; matching steps are still flagged.
        if (pasos.Any(p => p.EsConsultado || (p.Asient == asient && TablasIguales(p.Tabla, tabla))))
        {
            foreach (var p in pasos.Where(p => p.Asient == asient && TablasIguales(p.Tabla, tabla)))
            {
                p.EsConsultado = true;
            }
            return;
        }

        // With no chain or no queried node, the new line falls back to the asient and table
        // arguments, with empty voucher fields and a zero Importe.
        var nodo = cadena?.Consultado;
        pasos.Add(new ComprobanteAplicacionLineaDTO
        {
            Asient = nodo?.Asient ?? asient,
            Tabla = (nodo?.Tabla ?? tabla ?? string.Empty).Trim().ToUpperInvariant(),
            Compro = nodo?.Compro ?? string.Empty,
            Nrocom = nodo?.Nrocom ?? string.Empty,
            Fecha = nodo?.Fecha is null || nodo.Fecha == DateTime.MinValue ? null : nodo.Fecha,
            Total = nodo?.Monto,
            Saldo = nodo?.Saldo,
            Importe = nodo?.Monto ?? 0m,
            Salto = 0,
            EsConsultado = true,
            Nombre = nodo?.Nombre,
            Observ = nodo?.Observ,
            Anulado = nodo?.Anulado ?? false,
            Estado = nodo?.Estado,
            Paso = "Este",
            TipoVinculo = "Consultado",
        });
    }

    /// <summary>
    /// <c>Salto</c> mide la distancia desde el origen del circuito. Cada hoja inicia origen en 0;
    /// desde ahí cada documento siguiente suma +1 al propagar <c>HastaAsient</c> como nuevo <c>DesdeAsient</c>.
    /// </summary>
    private static void RecalcularSaltosDesdeOrigen(
        List<ComprobanteAplicacionLineaDTO> pasos,
        List<ComprobanteHistorialVinculoDTO> vinculos)
    {
        if (pasos.Count == 0)
        {
            return;
        }

        // Set of every step key that is the destination of some link, used to find steps that
        // nothing points to.
        var conEntrada = new HashSet<string>(
            vinculos.Select(v => ClavePaso(v.HastaAsient, v.HastaTabla)),
            StringComparer.OrdinalIgnoreCase);

        // Orígenes: pasos que ningún vínculo alcanza como destino (suelen ser
        // los antecedentes del circuito). Ordenados por fecha como desempate estable.
        var origenes = pasos
            .Where(p => !conEntrada.Contains(ClavePaso(p.Asient, p.Tabla)))
            .OrderBy(p => p.Fecha ?? DateTime.MaxValue)
            .ToList();

        // Si no hay candidatas, usar el más antiguo por fecha.
        if (origenes.Count == 0)
        {
            // Happens when every step is a link destination, for example in a cycle A→B→A; the
            // oldest dated step is chosen, and steps without a date sort last.
            origenes = [pasos.OrderBy(p => p.Fecha ?? DateTime.MaxValue).First()];
        }

        foreach (var p in pasos)
        {
            // int.MaxValue marks "not reached yet", so any step still holding it after the walk is
            // an island.
            p.Salto = int.MaxValue;
        }

        var cola = new Queue<ComprobanteAplicacionLineaDTO>();
        // Keys that were ever enqueued, so each step gets its distance from the first (shortest)
        // path and cycles cannot loop forever.
        var encolados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var hoja in origenes)
        {
            hoja.Salto = 0;
            hoja.Paso = "Este";
            // Duplicate origin keys are enqueued only once, though each duplicate still gets Salto
            // 0.
            if (encolados.Add(ClavePaso(hoja.Asient, hoja.Tabla)))
            {
                cola.Enqueue(hoja);
            }
        }

        while (cola.Count > 0)
        {
            var actual = cola.Dequeue();
            foreach (var v in vinculos)
            {
                // Only links leaving the current step are followed; this scans all links for each
                // dequeued step.
                if (v.DesdeAsient != actual.Asient || !TablasIguales(v.DesdeTabla, actual.Tabla))
                {
                    continue;
                }

                var clave = ClavePaso(v.HastaAsient, v.HastaTabla);
                // The destination key is marked before the step is looked up, so a link to a key
                // with no step still blocks later links to that key.
                if (!encolados.Add(clave))
                {
                    continue;
                }

                var paso = pasos.FirstOrDefault(p =>
                    p.Asient == v.HastaAsient && TablasIguales(p.Tabla, v.HastaTabla));
                if (paso is null)
                {
                    continue;
                }

                // Example: links A→B and B→C with origin A give A=0, B=1, C=2; a second link A→C
                // found later is ignored because C is already marked.
                paso.Salto = actual.Salto + 1;
                paso.Paso = "Siguió a";
                cola.Enqueue(paso);
            }
        }

        // Pasos que no se alcanzaron desde ningún origen (islas).
        foreach (var isla in pasos.Where(p => p.Salto == int.MaxValue).ToList())
        {
            // Unreached steps are reset to origins with distance 0 rather than left at
            // int.MaxValue.
            isla.Salto = 0;
            isla.Paso = "Este";
        }
    }

    private static string ClavePaso(int asient, string? tabla)
    {
        // Example: ClavePaso(15, " ab ") gives "15|AB"; a null table gives "15|".
        return $"{asient}|{(tabla ?? string.Empty).Trim().ToUpperInvariant()}";
    }

    private static List<ComprobanteHistorialVinculoDTO> ArmarVinculosHistorial(
        List<ComprobanteAplicacionLineaDTO> pasos,
        TrazabilidadComprobanteDTO? cadena,
        int asient,
        string tabla)
    {
        var result = new List<ComprobanteHistorialVinculoDTO>();
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Agregar(int desdeAsient, string desdeTabla, int hastaAsient, string hastaTabla, string? tipo, bool? esParcial, decimal? monto)
        {
            // The dedup key upper-cases the tables but does not trim them, so the same link with
            // extra spaces in a table is kept twice.
            var clave = $"{desdeAsient}|{desdeTabla.ToUpperInvariant()}|{hastaAsient}|{hastaTabla.ToUpperInvariant()}";
            if (!vistos.Add(clave))
            {
                return;
            }

            result.Add(new ComprobanteHistorialVinculoDTO
            {
                DesdeAsient = desdeAsient,
                DesdeTabla = desdeTabla,
                HastaAsient = hastaAsient,
                HastaTabla = hastaTabla,
                Tipo = string.IsNullOrWhiteSpace(tipo) ? "Relacionado" : tipo,
                EsParcial = esParcial,
                Monto = monto,
            });
        }

        var tablaConsultado = (tabla ?? string.Empty).Trim().ToUpperInvariant();

        if (cadena is not null)
        {
            foreach (var v in cadena.Vinculos)
            {
                var nodoDestino = BuscarNodo(cadena.Nodos, v.HastaAsient, v.HastaTabla);
                Agregar(
                    v.DesdeAsient,
                    v.DesdeTabla,
                    v.HastaAsient,
                    v.HastaTabla,
                    TextoTipoVinculo(v.Tipo, nodoDestino?.Compro, salto: 1),
                    v.Parcial,
                    v.Monto);
            }
        }

        // Only steps with no link touching them get a synthetic link to or from the queried
        // voucher; steps with asient 0 or less are skipped.
        foreach (var paso in pasos.Where(p => !p.EsConsultado && p.Asient > 0))
        {
            var yaExiste = result.Any(v =>
                v.DesdeAsient == paso.Asient && TablasIguales(v.DesdeTabla, paso.Tabla) ||
                v.HastaAsient == paso.Asient && TablasIguales(v.HastaTabla, paso.Tabla));
            if (yaExiste)
            {
                continue;
            }

            var tipo = string.IsNullOrWhiteSpace(paso.TipoVinculo) ? "Aplicado" : paso.TipoVinculo;
            // A negative Salto marks an antecedent; RecalcularSaltosDesdeOrigen only writes
            // non-negative values, so this test reads Salto as set before any recalculation.
            if (paso.Salto < 0)
            {
                // Paso antecedente → consultado
                Agregar(paso.Asient, paso.Tabla, asient, tablaConsultado, tipo, paso.EsParcial, paso.Importe);
            }
            else
            {
                // consultado → paso (descendiente)
                Agregar(asient, tablaConsultado, paso.Asient, paso.Tabla, tipo, paso.EsParcial, paso.Importe);
            }
        }

        return result;
    }

    private static ComprobanteHistorialDTO HistorialVacio(int asient, string? tabla, string? error)
    {
        // Returns a failure result carrying only the error and the queried key; a null table
        // becomes an empty string.
        return new ComprobanteHistorialDTO
        {
            Success = false,
            Error = error,
            AsientConsultado = asient,
            TablaConsultada = tabla ?? string.Empty,
        };
    }

    private static TrazaVinculoDTO? VinculoDeNodo(
        TrazabilidadComprobanteDTO cadena,
        TrazaNodoDTO nodo)
    {
        // Returns the first link where the node is either the source or the destination, whichever
        // appears first in the list.
        return cadena.Vinculos.FirstOrDefault(v =>
            v.DesdeAsient == nodo.Asient && TablasIguales(v.DesdeTabla, nodo.Tabla) ||
            v.HastaAsient == nodo.Asient && TablasIguales(v.HastaTabla, nodo.Tabla));
    }

    private static string? TextoTipoVinculo(string? tipo, string? comproDestino, int salto)
    {
        // Known types are matched case-insensitively and returned with a fixed spelling; for
        // example "COBRADO" gives "Cobrado".
        if (string.Equals(tipo, "facturado", StringComparison.OrdinalIgnoreCase))
        {
            return "Facturado";
        }

        if (string.Equals(tipo, "cobrado", StringComparison.OrdinalIgnoreCase))
        {
            return "Cobrado";
        }

        if (string.Equals(tipo, "contra", StringComparison.OrdinalIgnoreCase))
        {
            return "Contra";
        }

        if (string.Equals(tipo, "remitado", StringComparison.OrdinalIgnoreCase))
        {
            // For this type, the label depends on the destination voucher code rather than on the
            // type itself.
            return TextoConversionNoContable(comproDestino);
        }

        return salto >= 0 ? "Continuación" : "Origen";
    }

    private static string TextoConversionNoContable(string? comproDestino)
    {
        var compro = (comproDestino ?? string.Empty).Trim().ToUpperInvariant();
        // Remito codes are checked before pedido codes, so a code matching both lists would be
        // labeled "Remitado".
        if (EsCodigoRemito(compro))
        {
            return "Remitado";
        }

        if (EsCodigoPedido(compro))
        {
            return "Pedido";
        }

        // Example: "ped01" is normalized to "PED01" and gives "Pedido"; an unlisted code is
        // returned normalized as its own label; empty gives "Convertido".
        return !string.IsNullOrEmpty(compro) ? compro : "Convertido";
    }

    private static bool EsCodigoPedido(string compro)
    {
        // Prefix checks are ordinal and case-sensitive, so callers pass an upper-cased code as
        // TextoConversionNoContable does.
        return compro.StartsWith("PED", StringComparison.Ordinal)
            || compro.StartsWith("OC", StringComparison.Ordinal)
            || compro is "PR2" or "PRV";
    }

    private static bool EsCodigoRemito(string compro)
    {
        return compro.StartsWith("REM", StringComparison.Ordinal)
            || compro.StartsWith("RC", StringComparison.Ordinal)
            || compro is "REP" or "RDE";
    }

    private static void FusionarAplicaciones(
        List<ComprobanteAplicacionLineaDTO> dest,
        List<ComprobanteAplicacionLineaDTO> extras)
    {
        foreach (var extra in extras)
        {
            var existente = dest.FirstOrDefault(x => x.Asient == extra.Asient && TablasIguales(x.Tabla, extra.Tabla));
            if (existente is null)
            {
                // New extras are added by reference after blank Paso and TipoVinculo get defaults,
                // so the caller's extra objects are changed too.
                if (string.IsNullOrWhiteSpace(extra.Paso))
                {
                    extra.Paso = "Relacionado";
                }

                if (string.IsNullOrWhiteSpace(extra.TipoVinculo))
                {
                    extra.TipoVinculo = "Aplicado";
                }

                dest.Add(extra);
                continue;
            }

            // For the queried step only a missing Cancelatorio is taken from the extra; its other
            // fields stay as they are.
            if (existente.EsConsultado)
            {
                if (string.IsNullOrWhiteSpace(existente.Cancelatorio))
                {
                    existente.Cancelatorio = extra.Cancelatorio;
                }

                continue;
            }

            if (string.IsNullOrWhiteSpace(existente.Cancelatorio))
            {
                existente.Cancelatorio = extra.Cancelatorio;
            }

            // Importe is replaced only when the existing value is zero and the extra has a
            // non-zero amount; other fields are filled only when blank.
            if (existente.Importe == 0m && extra.Importe != 0m)
            {
                existente.Importe = extra.Importe;
            }

            if (string.IsNullOrWhiteSpace(existente.Origen))
            {
                existente.Origen = extra.Origen;
            }

            if (string.IsNullOrWhiteSpace(existente.Destino))
            {
                existente.Destino = extra.Destino;
            }

            if (string.IsNullOrWhiteSpace(existente.Compro))
            {
                existente.Compro = extra.Compro;
            }

            if (string.IsNullOrWhiteSpace(existente.Nrocom))
            {
                existente.Nrocom = extra.Nrocom;
            }
        }
    }

    private static async Task CompletarTipcomAplicacionesAsync(SabioDbContext.SabioDbContext db, List<ComprobanteAplicacionLineaDTO> lineas)
    {
        var porCompro = await CargarDefinicionesComprobanteAsync(
            db,
            lineas.Select(l => l.Compro));

        foreach (var l in lineas)
        {
            // Lines whose Compro is not among the loaded definitions keep their Tipcom and Tabla
            // unchanged.
            if (porCompro.TryGetValue(l.Compro, out var def))
            {
                l.Tipcom = def.Tipcom;
                // An existing table is never overwritten; the definition's table is used only when
                // the line has none.
                if (string.IsNullOrWhiteSpace(l.Tabla) && !string.IsNullOrWhiteSpace(def.Tabla))
                {
                    l.Tabla = def.Tabla.Trim().ToUpperInvariant();
                }
            }
        }
    }

    private static TrazaNodoDTO? BuscarNodo(List<TrazaNodoDTO> nodos, int asient, string? tabla)
    {
        var tablaNorm = (tabla ?? string.Empty).Trim().ToUpperInvariant();
        return nodos.FirstOrDefault(n => n.Asient == asient && TablasIguales(n.Tabla, tablaNorm));
    }

    private static bool TablasIguales(string? a, string? b)
    {
        // Null and empty compare equal, and surrounding spaces and letter case are ignored.
        return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Convierte el valor mostrado en pantalla <c>A-0001-00001234</c> al valor crudo de BD
    /// (<c>0001 + 00001234 + A</c>) usado en <c>SbComprobanteInterno.Nrocom</c>.
    /// </summary>
    internal static string? NroComParaGrabar(string? ingresado)
    {
        // Blank input gives null, not an empty string.
        if (string.IsNullOrWhiteSpace(ingresado))
        {
            return null;
        }

        var match = NroComPantallaRegex.Match(ingresado);
        if (!match.Success)
        {
            // Text that does not match the screen pattern is stored as typed, only trimmed.
            return ingresado.Trim();
        }

        var letra = match.Groups[1].Success ? match.Groups[1].Value.ToUpperInvariant() : string.Empty;
        // Example: groups "a", "1" and "1234" give "0001" + "00001234" + "A" = "000100001234A";
        // without a letter group the result has no suffix.
        return match.Groups[2].Value.PadLeft(4, '0') + match.Groups[3].Value.PadLeft(8, '0') + letra;
    }

    private static string FormatearNroCom(string? nrocom)
    {
        if (string.IsNullOrWhiteSpace(nrocom))
        {
            return string.Empty;
        }

        var raw = nrocom.Trim();
        // Values shorter than 16 characters are returned trimmed but not reformatted.
        if (raw.Length < 16)
        {
            return raw;
        }

        var sucursal = raw.Substring(0, 4);
        var numero = raw.Length >= 16
            ? raw.Substring(4, Math.Min(12, raw.Length - 4))
            : raw[4..];
        var letra = raw.Length >= 25
            ? raw.Substring(12, Math.Min(13, raw.Length - 12)).Trim()
            : string.Empty;

        if (!string.IsNullOrEmpty(letra))
        {
            // Example: a 16-character value "0001000000001234" has no letter part (that needs 25
            // or more characters) and gives "0001-000000001234".
            return $"{letra}-{sucursal}-{numero}";
        }

        return $"{sucursal}-{numero}";
    }

    private static string FormatearComproNro(string? compro, string? nrocom)
    {
        var c = (compro ?? string.Empty).Trim();
        var n = FormatearNroCom(nrocom);
        if (string.IsNullOrEmpty(c))
        {
            return n;
        }

        // Example: compro "X" with an empty number gives "X"; with a formatted number it gives "X
        // 0001-000000001234".
        return string.IsNullOrEmpty(n) ? c : $"{c} {n}";
    }

    private async Task RegistrarLogAsync(
        string alias,
        string useCaseCode,
        int pk,
        FilaContexto ctx,
        string? obsolmedorn = null)
    {
        try
        {
            var usuario = ObtenerUsuarioErp();
            // No log entry is written when no ERP user is resolved (zero or negative id).
            if (usuario <= 0)
            {
                return;
            }

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // An explicit detail text overrides the default built from the row's voucher code, key
            // and table.
            var detalle = obsolmedorn ?? $"{ctx.Compro} asient={pk} tabla={ctx.Tabla}";
            await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                db,
                usuario,
                useCaseCode,
                detalle,
                pk);
        }
        catch (Exception ex)
        {
            // Any failure while logging is recorded and swallowed, so the caller's action never
            // fails because of the log.
            MyLogger.logger.Error(ex, $"{nameof(ConsultaComprobantesAccionesService)}.{nameof(RegistrarLogAsync)}");
        }
    }
}
