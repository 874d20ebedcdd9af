using System.Text;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lectura del historial de un cliente desde CRM. Lo usan las tools que buscan por
/// historial: localizan las empresas del grupo, los tickets de soporte y los presupuestos.
/// </summary>
internal static class CrmHistoria
{
    /// <summary>
    /// Cuenta 9999 = empresa indefinida. Si un contacto cae ahí no pertenece a ningún grupo.
    /// </summary>
    private const int EmpresaIndefinida = 9999;

    public static async Task<int?> CuentaAsync(
        System.Text.Json.JsonElement arguments,
        ToolExecutionContext context,
        ICRMTicketsService tickets)
    {
        // An explicit or on-screen account wins; the ticket lookup only runs when none is given,
        // and null comes back when neither is positive.
        var directa = CrmAgentContexto.CuentaDe(arguments, context.Screen);
        if (directa is > 0)
        {
            return directa;
        }

        var ticket = CrmAgentContexto.TicketDe(arguments, context.Screen);
        return ticket is > 0
            ? await tickets.ObtenerCuentaDelTicketAsync(context.Principal.Alias, ticket.Value)
            : null;
    }

    /// <summary>
    /// Todas las empresas vinculadas al mismo alias: la casa y sus similares.
    /// </summary>
    public static async Task<List<int>> CuentasDeLaEmpresaAsync(
        SabioDbContext.SabioDbContext db,
        int cuenta,
        CancellationToken ct)
    {
        const int maximoDeAlias = 200;

        // A contact row pointing to a different account names the parent company; rows pointing to
        // itself or to the undefined company 9999 are skipped so they never become the root.
        var empresa = await db.Crm_Contactos
            .AsNoTracking()
            .Where(c => c.Contacto == cuenta && c.Cuenta != cuenta && c.Cuenta != EmpresaIndefinida)
            .Select(c => (int?)c.Cuenta)
            .FirstOrDefaultAsync(ct);

        // With no linking row, the account is treated as its own root.
        var raiz = empresa ?? cuenta;

        // Every contact of the root counts as a similar account, capped at 200 so one large group
        // cannot flood later queries.
        var similares = await db.Crm_Contactos
            .AsNoTracking()
            .Where(c => c.Cuenta == raiz)
            .Select(c => c.Contacto)
            .Distinct()
            .Take(maximoDeAlias)
            .ToListAsync(ct);

        // The account list always contains both the root and the original account, even when the
        // root has no contacts; duplicates are removed, so the list may exceed 200 by at most two.
        return [.. similares.Append(raiz).Append(cuenta).Distinct()];
    }

    /// <summary>
    /// Resumen de negociación de cada ticket: el detalle interno que agrega la base.
    /// </summary>
    public static async Task<Dictionary<int, string>> ResumenesAsync(
        SabioDbContext.SabioDbContext db,
        List<int> tickets,
        CancellationToken ct)
    {
        // Only internal movements whose detail text starts with the summary prefix are kept;
        // tickets without one are simply absent from the dictionary.
        var resumenes = await db.Crm_Mov_Relaciones
            .AsNoTracking()
            .Join(
                db.Crm_Det_Mov_Relaciones.AsNoTracking(),
                m => m.Numero,
                d => d.Movrelacion,
                (m, d) => new { m, d })
            .Where(x => tickets.Contains(x.m.Relacion)
                     && x.m.Interno == 1
                     && x.d.Texto != null
                     && EF.Functions.Like(x.d.Texto, "[Resumen] %"))
            .OrderByDescending(x => x.m.Numero)
            .Select(x => new { x.m.Relacion, x.d.Texto })
            .ToListAsync(ct);

        return resumenes
            // Varios resúmenes por ticket: nos quedamos con el más reciente.
            .GroupBy(f => f.Relacion)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    // Rows were ordered by descending movement number, so the first in each group
                    // is the latest summary; the Like filter guarantees the prefix, so slicing
                    // past it cannot fail.
                    var texto = g.First().Texto!;
                    return texto["[Resumen] ".Length..].Trim();
                });
    }

    /// <summary>
    /// Null or empty text gives an empty list; otherwise at most 12 distinct normalized words
    /// longer than three characters, in order of first appearance.
    /// </summary>
    public static List<string> Palabras(string texto)
    {
        return
        [
            .. Normalizar(texto ?? string.Empty)
                .Split([' ', ',', '.', ';', ':', '\n', '"', '\'', '(', ')', '/', '-'], StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.Length > 3)
                .Distinct()
                .Take(12)
        ];
    }

    /// <summary>El texto de un argumento, sin blancos alrededor; vacío si no vino.</summary>
    public static string TraerTexto(System.Text.Json.JsonElement arguments, string nombre) =>
        ToolArguments.GetString(arguments, nombre)?.Trim() ?? string.Empty;

    /// <summary>El número entero de un argumento; null si no vino o no es un entero.</summary>
    public static int? TraerEntero(System.Text.Json.JsonElement arguments, string nombre) =>
        int.TryParse(TraerTexto(arguments, nombre), out var n) ? n : null;

    /// <summary>El nombre de la cuenta, sin blancos alrededor; null si no existe.</summary>
    public static async Task<string?> NombreAsync(SabioDbContext.SabioDbContext db, int cuenta, CancellationToken ct) =>
        (await db.Cuentas.AsNoTracking().Where(c => c.Numint == cuenta).Select(c => c.Nombre).FirstOrDefaultAsync(ct))?.Trim();

    /// <summary>Un ticket cerrado con su resumen de cierre (el detalle interno «[Resumen] …»).</summary>
    public sealed record TicketReciente(int Numero, DateTime? Fechahora, string? Cliente, string Titulo, string Texto);

    /// <summary>
    /// Los <paramref name="tope"/> tickets más recientes (de una cuenta, si se pasa, y sin el
    /// <paramref name="excluir"/>) que tienen resumen de cierre, con el último resumen de cada uno.
    /// </summary>
    public static async Task<List<TicketReciente>> TicketsRecientesDb(
        SabioDbContext.SabioDbContext db,
        int? cuenta,
        int? excluir,
        int tope,
        CancellationToken ct)
    {
        var filas = await db.Crm_Relaciones
            .AsNoTracking()
            .Where(r => (cuenta == null || r.Cuenta == cuenta) && (excluir == null || r.Numero != excluir))
            .OrderByDescending(r => r.Numero)
            .Take(tope)
            .Join(db.Crm_Mov_Relaciones.AsNoTracking(), r => r.Numero, m => m.Relacion, (r, m) => new { r, m })
            .Join(db.Crm_Det_Mov_Relaciones.AsNoTracking(), x => x.m.Numero, d => d.Movrelacion, (x, d) => new { x.r, x.m, d })
            .Where(x => x.m.Interno == 1 && x.d.Texto != null && EF.Functions.Like(x.d.Texto, "[Resumen] %"))
            .Select(x => new { x.r.Numero, x.r.Cuenta, x.r.Titulo, x.m.Fechahora, Mov = x.m.Numero, x.d.Texto })
            .ToListAsync(ct);

        var numeros = filas.Select(f => f.Cuenta).Distinct().ToList();
        var clientes = await db.Cuentas
            .AsNoTracking()
            .Where(c => numeros.Contains(c.Numint))
            .Select(c => new { c.Numint, c.Nombre })
            .ToDictionaryAsync(c => c.Numint, c => c.Nombre, ct);

        // Varios resúmenes por ticket: el del último movimiento.
        return [.. filas
            .GroupBy(f => f.Numero)
            .Select(g => g.OrderByDescending(f => f.Mov).First())
            .OrderByDescending(f => f.Numero)
            .Select(f => new TicketReciente(f.Numero, f.Fechahora, clientes.GetValueOrDefault(f.Cuenta)?.Trim(),
                f.Titulo ?? string.Empty, f.Texto!))];
    }

    /// <summary>Lo que se le muestra al agente de una empresa o de un ticket.</summary>
    public static class Empresa
    {
        /// <summary>En una línea (sin saltos ni blancos de más) y a lo sumo <paramref name="max"/> caracteres.</summary>
        public static string Limpiar(string texto, int max)
        {
            var linea = string.Join(' ', (texto ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            return linea.Length <= max ? linea : linea[..max] + "…";
        }

        /// <summary>Las personas de las cuentas, "Nombre (DNI …)"; sin documento, sólo el nombre.</summary>
        public static async Task<List<string>> PersonasConDniAsync(SabioDbContext.SabioDbContext db, List<int> cuentas, CancellationToken ct)
        {
            var personas = await db.Cuentas.AsNoTracking().Where(c => cuentas.Contains(c.Numint))
                .Select(c => new { c.Nombre, c.Cuit }).ToListAsync(ct);
            return [.. personas.Select(p => string.IsNullOrWhiteSpace(p.Cuit) ? (p.Nombre ?? string.Empty).Trim() : $"{(p.Nombre ?? string.Empty).Trim()} (DNI {p.Cuit.Trim()})")];
        }
    }

    /// <summary>Los tickets anteriores de una empresa, con sus notas de cierre.</summary>
    public static class HistorialTicket
    {
        /// <summary>Un ticket de la empresa: Fecha es la de su primer movimiento; Estado, Motivo y Cliente, nombres.</summary>
        public sealed record Fila(int Numero, DateTime? Fecha, string? Estado, string? Motivo, string? Cliente);

        /// <summary>Las cuentas de la empresa del ticket (la de su cuenta y sus similares); vacía si el ticket no existe.</summary>
        public static async Task<List<int>> CuentasRelacionadasAsync(SabioDbContext.SabioDbContext db, int ticket, CancellationToken ct)
        {
            var cuenta = await db.Crm_Relaciones.AsNoTracking().Where(r => r.Numero == ticket).Select(r => (int?)r.Cuenta).FirstOrDefaultAsync(ct);
            return cuenta is { } c ? await CuentasDeLaEmpresaAsync(db, c, ct) : [];
        }

        /// <summary>Todos los tickets de esas cuentas.</summary>
        public static async Task<List<Fila>> TicketsPorFotocopiasAsync(SabioDbContext.SabioDbContext db, List<int> cuentas, CancellationToken ct) =>
            await db.Crm_Relaciones.AsNoTracking()
                .Where(r => cuentas.Contains(r.Cuenta))
                .Select(r => new Fila(
                    r.Numero,
                    db.Crm_Mov_Relaciones.Where(m => m.Relacion == r.Numero).Min(m => m.Fechahora),
                    db.Crm_Estados.Where(e => e.Numero == r.Estado).Select(e => e.Nombre).FirstOrDefault(),
                    db.Crm_Motivos.Where(m => m.Numero == r.Motivo).Select(m => m.Nombre).FirstOrDefault(),
                    db.Cuentas.Where(c => c.Numint == r.Cuenta).Select(c => c.Nombre).FirstOrDefault()))
                .ToListAsync(ct);

        /// <summary>
        /// El resumen de cierre de cada ticket: la nota «[Resumen] …» más nueva (las notas vienen de
        /// la más nueva a la más vieja), sin la marca. Los tickets sin resumen no están.
        /// </summary>
        public static Dictionary<int, string> NotasPorTicket(List<(int Ticket, string Texto)> notas) =>
            notas.Where(n => n.Texto.StartsWith(SabioAPI.Services.CRM.CrmMarcas.Resumen, StringComparison.Ordinal))
                .GroupBy(n => n.Ticket)
                .ToDictionary(g => g.Key, g => g.First().Texto[SabioAPI.Services.CRM.CrmMarcas.Resumen.Length..].Trim());
    }

    /// <summary>
    /// Minúsculas + sin acentos. "Garantía" pasa a "garantia".
    /// </summary>
    /// <remarks>
    /// Compara y busca sobre la misma forma, para que ni un acento ni una mayúscula
    /// escondan una coincidencia.
    /// </remarks>
    public static string Normalizar(string texto)
    {
        // Lowercasing happens before FormD decomposition, so accents split into separate marks
        // that the loop then drops.
        var descompuesto = texto.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);

        foreach (var c in descompuesto)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
