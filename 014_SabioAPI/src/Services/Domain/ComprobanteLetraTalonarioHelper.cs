/*
 * Works out the letter and the Talonarios row that a voucher code uses, reading Comprobantes,
 * Empresas, Cuentas, Letras, Comproxtal and Talonarios without tracking and never writing. A
 * letter comes from the voucher itself when it has one. Otherwise it comes from the Letras row
 * that matches the Regiva pair of the company and the account, and tipo sets which side of the
 * pair emits. Talonario lookups join Comproxtal to Talonarios and narrow the rows by letter, Boca
 * or number. ListarTalonariosAsync builds the candidates that SugerirTalonarioAsync ranks, and
 * ResolverTalonarioParaGrabarAsync chains a membership check with ResolverTalonarioAsync and
 * looser retries.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesCon;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public static class ComprobanteLetraTalonarioHelper
{
    /// <summary>
    /// For tipo values other than 1 and 2 this returns "X" before the account is checked, so an
    /// unknown tipo gives "X" even when nroCuenta is zero. A non-positive account, a missing Regiva
    /// or no Letras match gives an empty string.
    /// </summary>
    public static async Task<string> ResolverLetraAsync(SabioDbContext.SabioDbContext db,
        string compro, short tipo, int nroCuenta)
    {
        // When no voucher matches, FirstOrDefaultAsync gives null, and IsNullOrWhiteSpace treats
        // that the same as a blank letter.
        string letra = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Codigo == compro)
            .Select(c => c.Letra)
            .FirstOrDefaultAsync();
        if (!string.IsNullOrWhiteSpace(letra))
            return letra.Trim();

        if (tipo != 1 && tipo != 2) return "X";
        if (nroCuenta <= 0) return string.Empty;

        // There is no filter, so this takes the Regiva of whichever Empresas row the database
        // returns first.
        short? empresaRegiva = await db.Empresas.AsNoTracking()
            .Select(e => e.Regiva).FirstOrDefaultAsync();
        short? cuentaRegiva = await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == nroCuenta).Select(c => c.Regiva).FirstOrDefaultAsync();
        if (empresaRegiva == null || cuentaRegiva == null) return string.Empty;

        (short emite, short recibe) = tipo == 2
            ? (cuentaRegiva.Value, empresaRegiva.Value)
            : (empresaRegiva.Value, cuentaRegiva.Value);
        // For tipo 2 the account emits and the company receives, and tipo 1 swaps the two roles.
        // Example: company Regiva 1, account Regiva 4 and tipo 2 look up Emite 4, Recibe 1.
        string? letraDb = await db.Letras.AsNoTracking()
            .Where(l => l.Emite == emite && l.Recibe == recibe)
            .Select(l => l.Letra).FirstOrDefaultAsync();
        return (letraDb ?? string.Empty).Trim();
    }

    /// <summary>
    /// One candidate row from Comproxtal joined with Talonarios. ListarTalonariosAsync trims its
    /// Nombre and Letra.
    /// </summary>
    public sealed record TalonarioCandidato(short Numero, string Nombre, short Boca, string Letra);

    /// <summary>
    /// Batch form of ResolverLetraAsync. It reads the accounts in one query and loads the whole
    /// Letras table once, instead of querying once per account.
    /// </summary>
    public static async Task<Dictionary<int, string>> ResolverLetrasPorCuentasAsync(
        SabioDbContext.SabioDbContext db, string compro, short tipo,
        IReadOnlyCollection<int> nrosCuenta)
    {
        // Non-positive and repeated ids are dropped, so {5, 5, 0} yields a single key, 5.
        List<int> ids = nrosCuenta.Where(n => n > 0).Distinct().ToList();
        Dictionary<int, string> result = new();
        if (ids.Count == 0) return result;

        string? letraComprobante = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Codigo == compro).Select(c => c.Letra).FirstOrDefaultAsync();
        if (!string.IsNullOrWhiteSpace(letraComprobante))
        {
            string l = letraComprobante.Trim();
            foreach (int id in ids)
                result[id] = l;
            return result;
        }

        if (tipo != 1 && tipo != 2)
        {
            foreach (int id in ids)
                result[id] = "X";
            return result;
        }

        short? empresaRegiva = await db.Empresas.AsNoTracking()
            .Select(e => e.Regiva).FirstOrDefaultAsync();
        // Unlike the single-account method, a missing company Regiva returns an empty dictionary.
        // Accounts absent from Cuentas also get no key rather than an empty string.
        if (empresaRegiva == null) return result;

        var cuentasOp = await db.Cuentas.AsNoTracking()
            .Where(c => ids.Contains(c.Numint))
            .Select(c => new { c.Numint, c.Regiva })
            .ToListAsync();

        var letras = await db.Letras.AsNoTracking()
            .Select(l => new { l.Emite, l.Recibe, l.Letra })
            .ToListAsync();
        // Each Emite/Recibe pair must be unique in Letras, because ToDictionary throws
        // ArgumentException on a repeated key.
        Dictionary<(short, short), string> mapLetras = letras.ToDictionary(
            l => (l.Emite, l.Recibe),
            l => (l.Letra ?? string.Empty).Trim());

        foreach (var cuenta in cuentasOp)
        {
            (short emite, short recibe) = tipo == 2 ? (cuenta.Regiva, empresaRegiva.Value) : (empresaRegiva.Value, cuenta.Regiva);
            // A pair with no Letras row maps to an empty string.
            result[cuenta.Numint] = mapLetras.GetValueOrDefault((emite, recibe), string.Empty);
        }

        return result;
    }

    /// <summary>
    /// With idTalonario set, this reads that row directly and ignores letra and puntoVenta. Without
    /// it, this picks the lowest-numbered talonario linked to the voucher, optionally filtered by
    /// an exact letter and Boca.
    /// </summary>
    public static async Task<(short Talonario, string Letra, short Boca)?> ResolverTalonarioAsync(
        SabioDbContext.SabioDbContext db, string codigoComprobante,
        string letra = "", short puntoVenta = 0, short idTalonario = 0)
    {
        if (idTalonario != 0)
        {
            var talonario = await db.Talonarios.AsNoTracking()
                .Where(t => (int?)t.Numero == idTalonario)
                .Select(t => new { t.Numero, t.Boca })
                .FirstOrDefaultAsync();
            // An unknown number returns null, while a known talonario that is not linked to this
            // voucher still returns, with an empty letter.
            if (talonario == null) return null;

            string? l = await db.Comproxtal.AsNoTracking()
                .Where(cxt => cxt.Talona == idTalonario && cxt.Compro == codigoComprobante)
                .Select(cxt => cxt.Letra)
                .FirstOrDefaultAsync();
            return (talonario.Numero, (l ?? string.Empty).Trim(), talonario.Boca);
        }

        var q =
            from cxt in db.Comproxtal.AsNoTracking()
            join t in db.Talonarios.AsNoTracking() on cxt.Talona equals t.Numero
            where cxt.Compro == codigoComprobante
            select new { t.Numero, t.Boca, cxt.Letra };

        // The letter comparison uses the stored value untrimmed and is case-sensitive as the
        // database collation decides.
        if (!string.IsNullOrEmpty(letra))
            q = q.Where(x => x.Letra == letra);
        if (puntoVenta != 0)
            q = q.Where(x => x.Boca == puntoVenta);

        var hit = await q.OrderBy(x => x.Numero).FirstOrDefaultAsync();
        return hit == null ? null : (hit.Numero, (hit.Letra ?? string.Empty).Trim(), hit.Boca);
    }

    /// <summary>
    /// Recovers the talonario of a stored voucher from nrocom. The first four characters parse as
    /// the Boca, and when nrocom has at least 13 characters the one at index 12 is the letter.
    /// Example: "0003" followed by more text gives Boca 3.
    /// </summary>
    public static async Task<TalonarioComboItemDTO?> ResolverTalonarioGrabadoAsync(
        SabioDbContext.SabioDbContext db, string compro, string? nrocom)
    {
        string codigo = (compro ?? string.Empty).Trim();
        string nc = (nrocom ?? string.Empty).Trim();
        // A blank code, an nrocom shorter than four characters, a non-numeric prefix or a Boca of
        // zero or less returns null before any query runs.
        if (codigo.Length == 0 || nc.Length < 4
            || !short.TryParse(nc.Substring(0, 4), out short boca) || boca <= 0)
            return null;

        string letra = nc.Length >= 13 ? nc.Substring(12, 1).Trim().ToUpperInvariant() : string.Empty;

        var hits = await (from cxt in db.Comproxtal.AsNoTracking()
                          join t in db.Talonarios.AsNoTracking() on cxt.Talona equals t.Numero
                          where cxt.Compro == codigo && t.Boca == boca
                          orderby t.Numero
                          select new
                          {
                              t.Numero,
                              t.Nombre,
                              t.Boca,
                              cxt.Letra,
                              t.Concae,
                              t.Escaea
                          })
            .ToListAsync();

        // Prefers the lowest-numbered talonario whose trimmed letter matches ignoring case, and
        // otherwise takes the lowest-numbered one at that Boca whatever its letter.
        var pick = hits.FirstOrDefault(h => string.Equals((h.Letra ?? string.Empty).Trim(), letra,
            StringComparison.OrdinalIgnoreCase))
            ?? hits.FirstOrDefault();
        if (pick == null) return null;

        // The letter read from nrocom wins over the Comproxtal letter. A null Concae or Escaea
        // becomes false.
        return new TalonarioComboItemDTO
        {
            Numero = pick.Numero,
            Nombre = (pick.Nombre ?? string.Empty).Trim(),
            Boca = pick.Boca,
            Letra = letra.Length > 0 ? letra : (pick.Letra ?? string.Empty).Trim(),
            EsElectronica = pick.Concae ?? false,
            EsCaea = pick.Escaea ?? false
        };
    }

    /// <summary>
    /// Candidates are sorted by Nombre ignoring case. If none match the letter, a letter was given
    /// and esTipnumIngresado is true, the query runs again without the letter filter.
    /// </summary>
    public static async Task<List<TalonarioCandidato>> ListarTalonariosAsync(
        SabioDbContext.SabioDbContext db, string compro, string letra, bool esTipnumIngresado)
    {
        string letraLimpia = (letra ?? string.Empty).Trim();
        async Task<List<TalonarioCandidato>> Consultar(string? l)
        {
            var q =
                from cxt in db.Comproxtal.AsNoTracking()
                join t in db.Talonarios.AsNoTracking() on cxt.Talona equals t.Numero
                where cxt.Compro == compro
                select new { t.Numero, t.Nombre, t.Boca, cxt.Letra };
            if (!string.IsNullOrEmpty(l))
                q = q.Where(x => x.Letra == l);
            var rows = await q.ToListAsync();
            return rows
                .Select(x => new TalonarioCandidato(x.Numero, (x.Nombre ?? string.Empty).Trim(),
                    x.Boca, (x.Letra ?? string.Empty).Trim()))
                .OrderBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        List<TalonarioCandidato> res = await Consultar(letraLimpia);
        if (res.Count == 0 && esTipnumIngresado && letraLimpia.Length > 0)
            res = await Consultar(null);
        return res;
    }

    /// <summary>
    /// Priority order is the user's point of sale, then the deposit's Boca (Bocfac when
    /// esContable), then talxdefBoca, then the first candidate. An empty list returns 0.
    /// </summary>
    public static async Task<short> SugerirTalonarioAsync(
        SabioDbContext.SabioDbContext db,
        IReadOnlyList<TalonarioCandidato> talonarios,
        short ptoVtaUsuario, short depositoUsuario, short talxdefBoca, bool esContable)
    {
        if (talonarios.Count == 0) return 0;

        if (ptoVtaUsuario != 0)
        {
            TalonarioCandidato? hit = talonarios.FirstOrDefault(x => x.Boca == ptoVtaUsuario);
            if (hit != null) return hit.Numero;
        }

        if (depositoUsuario != 0)
        {
            var dep = await db.Depositos.AsNoTracking()
                .Where(d => d.Numero == (int)depositoUsuario)
                .Select(d => new { d.Boca, d.Bocfac })
                .FirstOrDefaultAsync();
            // The warehouse stores its point of sale as a number, with a separate one for accounting
            // vouchers; an empty or zero value skips this step.
            short bocaDep = (!esContable ? dep?.Boca : dep?.Bocfac) ?? 0;
            if (bocaDep != 0)
            {
                TalonarioCandidato? hit = talonarios.FirstOrDefault(x => x.Boca == bocaDep);
                if (hit != null) return hit.Numero;
            }
        }

        if (talxdefBoca > 0)
        {
            TalonarioCandidato? byBoca = talonarios.FirstOrDefault(x => x.Boca == talxdefBoca);
            if (byBoca != null) return byBoca.Numero;
            // talxdefBoca is also tried as a talonario number: with 7 and no candidate at Boca 7,
            // a candidate whose Numero is 7 is chosen.
            TalonarioCandidato? byNumero = talonarios.FirstOrDefault(x => x.Numero == talxdefBoca);
            if (byNumero != null) return byNumero.Numero;
        }

        // For lists from ListarTalonariosAsync, this is the first candidate by Nombre.
        return talonarios[0].Numero;
    }

    /// <summary>
    /// Example: (" b ", "A") gives "B". With both blank, this gives "X".
    /// </summary>
    public static string LetraParaNrocom(string? letraFactura, string? letraTalonario)
    {
        string factura = (letraFactura ?? string.Empty).Trim();
        if (factura.Length > 0)
            return factura.Substring(0, 1).ToUpperInvariant();

        string talonario = (letraTalonario ?? string.Empty).Trim();
        if (talonario.Length > 0)
            return talonario.Substring(0, 1).ToUpperInvariant();

        return "X";
    }

    /// <summary>
    /// True when a Comproxtal row links this voucher code to this talonario number.
    /// </summary>
    public static Task<bool> EsTalonarioDelComprobanteAsync(
        SabioDbContext.SabioDbContext db, string codigoComprobante, short idTalonario)
    {
        return db.Comproxtal.AsNoTracking()
            .AnyAsync(c => c.Compro == codigoComprobante && c.Talona == idTalonario);
    }

    /// <summary>
    /// An idTalonario that is not linked to the voucher returns null, unless esTipnumIngresado is
    /// true, in which case it is cleared to 0. The first try uses the invoice letter, and later
    /// tries drop it only when esTipnumIngresado is true.
    /// </summary>
    public static async Task<(short Numero, string Letra, short Boca)?> ResolverTalonarioParaGrabarAsync(
        SabioDbContext.SabioDbContext db, string codigoComprobante,
        string? letraFactura, short idTalonario, bool esTipnumIngresado)
    {
        string letra = (letraFactura ?? string.Empty).Trim();

        // The short-circuit skips the membership query when idTalonario is 0.
        if (idTalonario != 0 && !await EsTalonarioDelComprobanteAsync(db, codigoComprobante, idTalonario))
        {
            if (!esTipnumIngresado) return null;
            idTalonario = 0;
        }

        (short Numero, string Letra, short Boca)? params_ = await ResolverTalonarioAsync(
            db, codigoComprobante, letra, 0, idTalonario);
        if (params_ != null) return params_;

        if (!esTipnumIngresado) return null;

        if (idTalonario != 0)
            return await ResolverTalonarioAsync(db, codigoComprobante, string.Empty, 0, idTalonario);

        // Last try: the lowest-numbered talonario linked to the voucher, with any letter and any
        // Boca.
        return await ResolverTalonarioAsync(db, codigoComprobante, string.Empty, 0, 0);
    }
}
