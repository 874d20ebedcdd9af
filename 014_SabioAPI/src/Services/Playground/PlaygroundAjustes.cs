using SabioAPI.Interfaces;
using Comunes.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Playground;
using SabioDbContext;
using SabioAPI.Services.Playground.Fabrica;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Inspeccionar y ajustar una demo.
/// <para>
/// <list type="bullet">
/// <item>Ver qué tiene adentro una demo: los flujos de comprobantes ya agrupados, qué
/// comprobantes mueven stock y el resumen de la base.</item>
/// <item>Ajustarla: grabar un flujo, agregar o sacar un tramo, cambiar qué comprobantes
/// mueven stock, copiar un comprobante o poner un crédito global.</item>
/// </list>
/// </para>
/// <para>
/// La regla se lee del parámetro «REGLACOMPR» de la base de la demo y se graba entrando al
/// sistema de gestión de la demo (<see cref="PlaygroundOperador"/>) con el servicio de
/// administración de comprobantes.
/// </para>
/// </summary>
public sealed partial class PlaygroundAjustes(IPlaygroundService playground, PlaygroundOperador operador, ISabioDbContextFactory dbFactory)
{
    private readonly IPlaygroundService playground = playground;
    private readonly PlaygroundOperador operador = operador;
    private readonly ISabioDbContextFactory dbFactory = dbFactory;

    /// <summary>Meses para los que se arma el resumen.</summary>
    private const int MesesDelResumen = 6;

    /// <summary>
    /// Tandas con las que se cambia el límite de las cuentas: cada tanda es un solo
    /// <c>UPDATE … WHERE … IN (…)</c>.
    /// </summary>
    private const int TandaCuentas = 1000;

    /// <summary>Edición de la tienda online que da de alta esta herramienta.</summary>
    private const string EdicionTienda = "B2BWeb";

    /// <summary>Pregunta del flujo de alta que más decide la forma de la tienda.</summary>
    private const string PreguntaQuienCompra = "b2b.quien_compra";

    /// <summary>Respuesta que arma el circuito completo: el que vende, con caja y depósito.</summary>
    private const string OpcionVendedores = "Vendedores para sus clientes";

    // -----------------------------------------------------------------
    // Radiografía
    // -----------------------------------------------------------------

    /// <summary>
    /// Radiografía de una demo: de dónde vienen los pedidos, qué hace la factura, qué mueve
    /// stock y qué tiene la base.
    /// </summary>
    public async Task<string> RadiografiaAsync(string alias, CancellationToken ct)
    {
        var (demo, error) = PlaygroundResolverDemo.Resolver(playground, alias);
        // The resolver's own message is preferred; the generic message is used only when it gives
        // none.
        if (demo is null) return error ?? $"No hay una demo «{alias}».";

        await using var db = dbFactory.CreateDbContext(demo.Alias);
        var sb = new System.Text.StringBuilder($"## {demo.Nombre} (`{demo.Alias}`){(demo.Copia ? " — copia de trabajo" : "")}\n");

        await AgregarAjustesDeLaBaseAsync(sb, demo, ct);

        // Los flujos, agrupados.
        var flujos = await playground.FlujosAsync(demo.Alias, ct);
        if (flujos.Success)
        {
            foreach (var grupo in flujos.Flujos.GroupBy(f => f.Grupo))
            {
                sb.Append($"\n### Flujos de {grupo.Key.ToLowerInvariant()} ({grupo.Count()})\n");
                // Only the first 12 flows of each group and the first 15 standalone types are
                // listed, so the text stays short; the count in the heading is still the full one.
                foreach (var flujo in grupo.Take(12))
                {
                    sb.Append("- ").Append(string.Join(" → ", flujo.Pasos.Select(p => $"{p.Codigo} {p.Nombre} ({p.Usos})"))).Append('\n');
                }
            }

            if (flujos.Sueltos.Count > 0)
                sb.Append("\nSe usan solos: ").Append(string.Join(", ", flujos.Sueltos.Take(15).Select(p => $"{p.Codigo} {p.Nombre} ({p.Usos})"))).Append('\n');
        }

        // Los que mueven stock, de los que se usan.
        var moventes = await db.Comprobantes.AsNoTracking().Where(c => c.Afestk).Select(c => c.Codigo).ToListAsync(ct);
        // If the flows could not be read, this set is empty and the stock line shows "ninguno"
        // even when some types move stock.
        var enUso = flujos.Success ? flujos.Flujos.SelectMany(f => f.Pasos).Concat(flujos.Sueltos).Where(p => p.Usos > 0).Select(p => p.Codigo).ToHashSet(StringComparer.OrdinalIgnoreCase) : [];
        // Stored codes are trimmed before matching, and matching ignores case.
        sb.Append("\nMueven stock (de los usados): ").Append(string.Join(", ", moventes.Select(c => c.Trim()).Where(enUso.Contains).DefaultIfEmpty("ninguno"))).Append('\n');

        // El volumen de la demo: clientes son las cuentas de tipo 1.
        var articulos = await db.Articulos.CountAsync(ct);
        // Client accounts are counted as Tipo 1; the next count includes every account.
        var clientes = await db.Cuentas.CountAsync(c => c.Tipo == 1, ct);
        var cuentas = await db.Cuentas.CountAsync(ct);
        var vendedores = await db.Vendedores.CountAsync(ct);
        var usuarios = await db.Usuarios.CountAsync(ct);
        var depositos = await db.Depositos.CountAsync(ct);
        var listas = await db.Listaprecios.CountAsync(ct);
        var facturas = await db.Movcontables.CountAsync(ct);
        var pedidos = await db.Movnocontables.CountAsync(ct);
        // The cast to DateTime? makes an empty table return null instead of throwing, and the date
        // is then left out of the text.
        var ultima = await db.Movcontables.MaxAsync(m => (DateTime?)m.Fecha, ct);
        sb.Append($"\nTrae: {articulos} artículos, {clientes} clientes ({cuentas} cuentas), {vendedores} vendedores, {usuarios} usuarios, {depositos} depósitos, {listas} listas, {facturas} comprobantes contables y {pedidos} no contables" + (ultima is { } u ? $" (el último del {u:dd/MM/yyyy})" : "") + ".\n");
        return sb.ToString();
    }

    // -----------------------------------------------------------------
    // Ajustes
    // -----------------------------------------------------------------

    /// <summary>Aplica los ajustes en orden y no se para por uno que falle: devuelve qué quedó y qué se pudo hacer.</summary>
    public async Task<PlaygroundAjustesResultDTO> AplicarAsync(
        string alias, IReadOnlyList<PlaygroundAjusteDTO> cambios, CancellationToken ct)
    {
        var aplicados = new List<string>();
        var noAplicados = new List<PlaygroundAjusteFallidoDTO>();

        foreach (var cambio in cambios)
        {
            try
            {
                // The operation name is compared without accents and case, so "Tramo", "tramo" and
                // "TRÁMO" all select the same case.
                switch (Normal(cambio.Tipo))
                {
                    case "CREDITO":
                    {
                        aplicados.Add(await AjustarLimiteAsync(alias, cambio, ct));
                        break;
                    }
                    case "UNFLUJO" or "FLUJO":
                    {
                        aplicados.Add(await FlujoAsync(alias, cambio, ct));
                        break;
                    }
                    case "TRAMO" or "REGLA":
                    {
                        aplicados.Add(await TramoAsync(alias, cambio, ct));
                        break;
                    }
                    case "STOCK":
                    {
                        aplicados.Add(await StockAsync(alias, cambio, ct));
                        break;
                    }
                    case "COPIAR" or "COPIAR_COMPROBANTE":
                    {
                        aplicados.Add(await CopiarComprobanteAsync(alias, cambio, ct));
                        break;
                    }
                    // Los demás tipos de «Tipos», cada uno con el paso que lo hace.
                    case "TIENDA": aplicados.Add(await TiendaAsync(alias, cambio, ct)); break;
                    case "TIENDA_PEDIDO": aplicados.Add(await TiendaPedidoAsync(alias, cambio, ct)); break;
                    case "TIENDA_STOCK": aplicados.Add(await AjustarStockAsync(cambio, alias, ct)); break;
                    case "TIENDA_VENDEDORES": aplicados.Add(await TiendaVendedoresAsync(alias, cambio, ct)); break;
                    case "PARAMETRO": aplicados.Add(await ParametroAsync(alias, cambio, ct)); break;
                    case "MODULO": aplicados.Add(await ModuloAsync(alias, cambio, ct)); break;
                    case "FECHAS_AL_DIA": aplicados.Add(await AlinearAhoraAsync(alias, ct)); break;
                    case "CONFIG": aplicados.Add(playground.ConfigurarEmpresa(alias, cambio.Clave ?? "", cambio.Valor ?? "")); break;
                    case "CONFIG_IA": aplicados.Add(playground.ConfigurarIa(alias, cambio.Clave ?? "", cambio.Valor ?? "")); break;
                    case "CONFIG_FRONT": aplicados.Add(playground.ConfigurarFront(cambio.Clave ?? "", cambio.Valor ?? "")); break;
                    case "CACHE": aplicados.Add(await playground.LimpiarCachesAsync(alias, ct)); break;
                    default:
                        // An unknown operation is recorded as a failure instead of throwing, so
                        // the remaining changes still run.
                        noAplicados.Add(new PlaygroundAjusteFallidoDTO { Operacion = cambio.Tipo, Motivo = "No conozco la operación «" + cambio.Tipo + "». Son: 'flujo' (un recorrido entero), 'tramo' (un paso o «quitar»), 'stock' y 'copiar'." });
                        break;
                }
            }
            catch (Exception ex)
            {
                // Each change is isolated: an error here does not undo changes already applied and
                // does not stop the next ones.
                noAplicados.Add(new PlaygroundAjusteFallidoDTO { Operacion = cambio.Tipo, Motivo = ex.Message });
            }
        }

        // Si tocó la regla o el maestro hay que sacar el caché del motor: la pantalla y el
        // simulador vienen leyendo esos datos de ahí.
        if (aplicados.Count > 0 || noAplicados.Count > 0)
            await playground.LimpiarCachesAsync(alias, ct);

        // Hecho y Errores son lo que leen la herramienta y el relevamiento; Success, que no falló ninguno.
        return new PlaygroundAjustesResultDTO { Aplicados = aplicados, NoAplicados = noAplicados, Hecho = aplicados,
            Errores = [.. noAplicados.Select(n => n.Operacion + ": " + n.Motivo)], Success = noAplicados.Count == 0 };
    }


    /// <summary>
    /// Pone el monto nuevo como límite de las cuentas, de a tandas: cada tanda es un
    /// <c>UPDATE … WHERE … IN (…)</c>.
    /// </summary>
    private static async Task PonerLimiteAsync(SabioDbContext.SabioDbContext db, List<int> cuentas, decimal monto, CancellationToken ct)
    {
        // The list is split into updates of at most TandaCuentas ids. For example, 2,500 accounts
        // give three UPDATEs of 1,000, 1,000 and 500. Each UPDATE runs on its own, so if a later
        // one fails, the earlier ones stay applied.
        for (int desde = 0; desde < cuentas.Count; desde += TandaCuentas)
        {
            var tanda = cuentas.Skip(desde).Take(TandaCuentas).ToList();
            await db.Cuentas
                .Where(x => tanda.Contains(x.Numint))
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Limcta, monto), ct);
        }
    }

    /// <summary>Graba un flujo entero: cada comprobante pasa al siguiente.</summary>
    private async Task<string> FlujoAsync(string alias, PlaygroundAjusteDTO c, CancellationToken ct)
    {
        var codigos = await ResolverAsync(alias, c.Pasos, ct);
        // The count is taken after duplicates and blanks are removed, so two entries that resolve
        // to the same code are not enough.
        if (codigos.Count < 2) throw new ArgumentException("Un flujo necesita al menos dos comprobantes.");

        var tramos = await TramosAsync(alias, ct);
        // This is a copy taken before editing, so the removed edges can be reported afterwards.
        var antes = tramos.ToList();
        var avisos = new List<string>();

        for (int i = 0; i < codigos.Count - 1; i++)
        {
            string a = codigos[i], b = codigos[i + 1];

            // El primero (o todos, si es exclusivo) deja de pasar a otros comprobantes.
            string dePartida = a;
            // Only the first code, or every code when Exclusivo is set, loses its other exits. A
            // middle code keeps the exits it already had, which is why a new middle edge produces
            // a warning below.
            if (i == 0 || c.Exclusivo) tramos.RemoveAll(t => t.De == dePartida && t.A != b);
            // This removes the reverse edge b→a so that the pair never exists in both directions.
            // A longer loop can still form here, and GrabarTramosAsync rejects it.
            tramos.RemoveAll(t => t.De == b && t.A == dePartida);

            if (!tramos.Contains((a, b)))
            {
                tramos.Add((a, b));
                // Tramos are per document type, not per chain. For example, in AA→BB→CC, the edge
                // BB→CC also applies to BB documents that did not come from AA.
                if (i > 0) avisos.Add($"{a}→{b} vale para todos los {a}, no sólo los que vienen de {codigos[0]}");
            }
        }

        await GrabarTramosAsync(alias, tramos, ct);

        // Tuples compare by value, so this lists exactly the edges that were in the rule before
        // and are missing now.
        var sacados = antes.Except(tramos).Select(t => t.De + "→" + t.A).ToList();
        return "Flujo " + string.Join(" → ", codigos) + " grabado" + (sacados.Count > 0 ? "; se sacaron " + string.Join(", ", sacados) : "") + (avisos.Count > 0 ? ". Ojo: " + string.Join("; ", avisos) : "") + ".";
    }

    /// <summary>Agrega (o, con <c>quitar</c>, saca) un tramo suelto.</summary>
    private async Task<string> TramoAsync(string alias, PlaygroundAjusteDTO c, CancellationToken ct)
    {
        var codigos = await ResolverAsync(alias, [c.De ?? "", c.A ?? ""], ct);
        string de = codigos[0], a = codigos[1];

        var tramos = await TramosAsync(alias, ct);
        if (c.Quitar)
        {
            if (tramos.RemoveAll(t => t.De == de && t.A == a) == 0)
                return de + "→" + a + " no estaba.";
        }
        else
        {
            if (tramos.Contains((de, a))) return de + "→" + a + " ya estaba.";
            tramos.RemoveAll(t => t.De == a && t.A == de);   // No dejar los dos sentidos.
            tramos.Add((de, a));
        }

        await GrabarTramosAsync(alias, tramos, ct);
        return c.Quitar ? $"Se sacó {de}→{a}." : $"Se agregó {de}→{a}.";
    }

    /// <summary>Cambia si un comprobante mueve o no el stock.</summary>
    private async Task<string> StockAsync(string alias, PlaygroundAjusteDTO c, CancellationToken ct)
    {
        var mueve = await ResolverAsync(alias, c.Mueve, ct);
        var noMueve = await ResolverAsync(alias, c.NoMueve, ct);
        if (mueve.Count + noMueve.Count == 0)
            throw new ArgumentException("Decí qué comprobantes mueven stock (`mueve`) y cuáles dejan de moverlo (`no_mueve`).");

        var lista = await operador.ComoSeldetiaAsync(alias, async sp =>
        {
            var admin = sp.GetRequiredService<IComprobantesAdminService>();
            var hechos = new List<string>();

            // All "mueve" codes are applied first, then all "no_mueve" codes. A code that appears
            // in both lists therefore ends up not moving stock.
            foreach (var (codigo, afecta) in mueve.Select(m => (m, true)).Concat(noMueve.Select(m => (m, false))))
            {
                var tipo = await admin.ObtenerAsync(codigo, ct)
                    ?? throw new InvalidOperationException($"No encuentro el comprobante {codigo}.");

                // Types that already have the requested value are reported but not saved, so
                // repeating the same request writes nothing.
                if (tipo.Afestk == afecta) { hechos.Add($"{codigo} ya {(afecta ? "movía" : "no movía")} stock"); continue; }

                tipo.Afestk = afecta;
                var modif = await admin.ModificarAsync(tipo, ct);
                // A failure throws, and types changed earlier in this loop stay changed.
                // AplicarAsync records only the message.
                if (!modif.Success) throw new InvalidOperationException($"{codigo}: {modif.Error?.Detail}");
                hechos.Add($"{codigo} {(afecta ? "mueve" : "ya no mueve")} stock");
            }
            return hechos;
        }, ct);

        return string.Join("; ", lista) + ".";
    }

    /// <summary>Crea un comprobante igual a otro, con un código nuevo.</summary>
    private async Task<string> CopiarComprobanteAsync(string alias, PlaygroundAjusteDTO c, CancellationToken ct)
    {
        var origen = await ResolverAsync(alias, [c.Codigo ?? ""], ct);
        string molde = origen[0];
        string nuevo = (c.Nuevo ?? "").Trim().ToUpperInvariant();
        // The length is checked after trimming and upper-casing, so " ab " is accepted as "AB".
        if (nuevo.Length is < 2 or > 3) throw new ArgumentException("El código nuevo va de 2 o 3 letras (`nuevo`).");

        // Se copia desde dentro del sistema de gestión de la demo.
        string aviso = await operador.ComoSeldetiaAsync(alias, async sp =>
        {
            var admin = sp.GetRequiredService<IComprobantesAdminService>();
            var r = await admin.CopiarAsync(new ComprobanteTipoCopiarDTO { CodigoOrigen = molde, CodigoNuevo = nuevo }, ct);
            if (!r.Success) throw new InvalidOperationException(r.Error?.Detail ?? "No se pudo copiar.");

            // The description is set in a second step, after the copy already exists. The copy
            // itself does not depend on this step.
            if (!string.IsNullOrWhiteSpace(c.Descripcion))
            {
                var tipo = await admin.ObtenerAsync(nuevo, ct);
                if (tipo is not null) { tipo.Descri = c.Descripcion!.Trim(); await admin.ModificarAsync(tipo, ct); }
            }
            return $"Se creó {nuevo}{(string.IsNullOrWhiteSpace(c.Descripcion) ? "" : " «" + c.Descripcion!.Trim() + "»")} copiando {molde}"
                + (r.Aviso is { Length: > 0 } ? " (" + r.Aviso + ")" : "") + ". Sumalo a un flujo con `flujo` o `tramo`.";
        }, ct);
        return aviso;
    }

    // -----------------------------------------------------------------
    // Piezas
    // -----------------------------------------------------------------

    /// <summary>Convierte los pedidos (código o nombre) en los códigos de la base de la demo.</summary>
    private async Task<List<string>> ResolverAsync(string alias, IEnumerable<string> pedidos, CancellationToken ct)
    {
        string[] pedidosArr = [.. pedidos];
        var lista = new List<string>();

        foreach (var pedido in pedidosArr)
        {
            // Blank entries are skipped, so the returned list can be shorter than the input, or
            // empty.
            if (string.IsNullOrWhiteSpace(pedido)) continue;

            // The exact code wins; otherwise the description decides (CodigosPorDescripcionAsync),
            // which throws when none or several match.
            var codigo = (await CodigosPorDescripcionAsync([pedido], alias, ct))[0];

            if (string.IsNullOrEmpty(codigo)) throw new ArgumentException("Nombre ambiguo: «" + pedido + "». Tomá el código de la lista y repetí.");
            // Repeated codes are kept only once, in the order they first appear. A list like AA,
            // BB, AA therefore becomes AA, BB.
            if (!lista.Contains(codigo, StringComparer.OrdinalIgnoreCase)) lista.Add(codigo);
        }
        return lista;
    }

    /// <summary>
    /// Lee los tramos de la regla de la base de la demo (lo que en «Comprobantes X Circuito»
    /// se arma en los dos combos). Si el parámetro está vacío no hay tramos.
    /// </summary>
    private async Task<List<(string De, string A)>> TramosAsync(string alias, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        var texto = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == "REGLACOMPR")
            .Select(p => p.Texto1)
            .FirstOrDefaultAsync(ct) ?? "";

        // Entries without exactly one "->", or with an empty side, are dropped without notice.
        // Codes are trimmed and upper-cased and duplicate pairs are removed, so " aa -> bb
        // ;AA->BB" reads as the single pair (AA,BB).
        return [.. texto.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Split("->"))
            .Where(p => p.Length == 2 && p[0].Trim().Length > 0 && p[1].Trim().Length > 0)
            .Select(p => (p[0].Trim().ToUpperInvariant(), p[1].Trim().ToUpperInvariant()))
            .Distinct()];
    }

    /// <summary>
    /// Graba la regla por los mismos canales que tiene el sistema, no directo sobre el
    /// parámetro: se entra al sistema de gestión de la demo y se graba con
    /// <c>GrabarCircuitoAsync</c> del servicio de administración de comprobantes.
    /// </summary>
    private async Task GrabarTramosAsync(string alias, List<(string De, string A)> tramos, CancellationToken ct)
    {
        // This check runs before anything is written. A rule with a loop is rejected here, so the
        // demo's system is never asked to save it and the stored parameter is left as it was.
        string? ciclo = HayCiclo(tramos);
        if (ciclo is not null)
            throw new InvalidOperationException($"Quedaría un circuito que vuelve sobre sí mismo ({ciclo}): el sistema no lo acepta.");
        // This must use the same "De->A" pairs joined by ';' that TramosAsync parses. For example,
        // [(AA,BB),(BB,CC)] becomes "AA->BB;BB->CC".
        var texto = string.Join(";", tramos.Select(t => t.De + "->" + t.A));

        var res = await operador.ComoSeldetiaAsync(alias,
            sp => sp.GetRequiredService<IComprobantesAdminService>().GrabarCircuitoAsync(texto, ct), ct);

        if (!res.Success) throw new InvalidOperationException(res.Error?.Detail ?? "No se pudo grabar la regla de comprobantes.");
    }

    /// <summary>
    /// Si los tramos dejan un circuito que vuelve sobre sí mismo devuelve el ciclo (A→B→…→A).
    /// </summary>
    private static string? HayCiclo(List<(string De, string A)> tramos)
    {
        var salidas = tramos.GroupBy(t => t.De).ToDictionary(g => g.Key, g => g.Select(t => t.A).ToList());
        var estado = new Dictionary<string, int>(); // 0=sin visitar, 1=en el camino, 2=listo
        // Every node with exits is used as a root, so cycles in parts of the graph that cannot be
        // reached from other starts are also found. Nodes that only receive edges never start a
        // walk, and they are fine as roots because they cannot be part of a loop.
        foreach (var raiz in salidas.Keys)
        {
            if (estado.GetValueOrDefault(raiz) != 0) continue;
            string? ciclo = Explorar(raiz);
            if (ciclo is not null) return ciclo;
        }
        return null;

        string? Explorar(string nodo)
        {
            // A node is marked 1 while it is on the recursion path and 2 once all its exits are
            // done. Only a 1 signals a cycle; a 2 was already cleared and is not walked again.
            estado[nodo] = 1;
            foreach (string siguiente in salidas.GetValueOrDefault(nodo) ?? [])
            {
                int e = estado.GetValueOrDefault(siguiente);
                // A node still marked 1 is on the current path, so the edge nodo→siguiente closes
                // a loop. The text shows only its two ends, for example "AA→…→CC→AA"; the middle
                // steps are not rebuilt.
                if (e == 1) return siguiente + "→…→" + nodo + "→" + siguiente;   // el tramo nodo→siguiente cierra el camino de vuelta
                if (e == 0) { string? ciclo = Explorar(siguiente); if (ciclo is not null) return ciclo; }
            }
            estado[nodo] = 2;
            return null;
        }
    }

    private static string Normal(string texto) => LimpiezaBaseCliente.SinTildes(texto).ToUpperInvariant().Trim();
}
