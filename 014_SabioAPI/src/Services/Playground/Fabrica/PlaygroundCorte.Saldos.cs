using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Playground;
using QuataTia.DTOs.Tesoreria;
using SabioAPI.Services.Domain;
using SabioDbContext;

namespace SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// Corte histórico sobre una demo clonada: ajusta el stock inicial a partir de la foto tomada
/// y reabre cuentas corrientes y bancos con su saldo inicial.
/// </summary>
public sealed partial class PlaygroundCorte : IProcesoLargo
{
    /// <summary>
    /// Falls back to the alias when the demo or its name is missing or empty.
    /// </summary>
    public string NombreDe(string alias) =>
        _playground.Obtener(alias).Demo?.Nombre is { Length: > 0 } nombre ? nombre : alias;

    /// <summary>
    /// Nombre de origen de una demo, legible: las palabras de más de cuatro caracteres escritas
    /// todas en mayúsculas pasan a título; el resto queda como está.
    /// </summary>
    private string NombreOrigen(string alias)
    {
        var demo = _playground.Obtener(alias).Demo;
        // Prefers the origin, then the name, then the alias, so the result is never null.
        var origen = demo?.Origen ?? demo?.Nombre ?? alias;
        var culturaAr = CultureInfo.GetCultureInfo("es-AR").TextInfo;
        // Splitting drops empty entries, so runs of spaces collapse to one; "BANCO CENTRAL SA"
        // becomes "Banco Central SA", since "SA" is too short to change.
        return string.Join(' ', origen.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p =>
            p.Length > 4 && p.All(ch => !char.IsLetter(ch) || char.IsUpper(ch))
                ? culturaAr.ToTitleCase(p.ToLowerInvariant())
                : p));
    }

    /// <summary>
    /// El título que lleva la demo una vez cortada: el nombre en base y la fecha del corte.
    /// </summary>
    public static string Titulo(string nombreBase, DateTime fecha) => $"Corte histórico de {nombreBase} al {fecha:dd/MM/yyyy}";

    private static async Task AjusteDeStockAsync(
        FirebirdCrudo db, Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        // CORTEHISTO.MEMO1 lleva el comprobante del ajuste de stock; el responsable es el
        // usuario seldetia de la base.
        var memorias = await db.ColumnaAsync("SELECT TRIM(MEMO1) FROM PARAMETROS WHERE CODIGO = 'CORTEHISTO'", ct);
        var ajuste = memorias.FirstOrDefault();
        var usuarios = await db.ColumnaAsync("SELECT FIRST 1 NUMERO FROM USUARIOS WHERE TRIM(LOGIN) = 'seldetia'", ct);
        var respon = usuarios.FirstOrDefault();
        // Both values go into every movement row, so the step stops before posting anything if
        // either is missing.
        if (string.IsNullOrEmpty(ajuste) || respon == null)
            throw new InvalidOperationException("Para el ajuste de stock hacen falta CORTEHISTO.MEMO1 y el usuario seldetia en la base.");

        var inicio = PlaygroundCorteBorrado.Fecha(c.Inicio);
        var observ = FirebirdCrudo.Literal($"Saldo inicial del corte al {c.Corte:dd/MM/yyyy}");

        // Un movimiento de ajuste por cada depósito de PG_CORTE_STOCK, con su detalle tomado de
        // esa misma tabla. Un depósito que ya tiene su ajuste se saltea.
        var depositos = await db.ColumnaAsync("SELECT DISTINCT DEPOSI FROM PG_CORTE_STOCK WHERE DEPOSI IS NOT NULL", ct);
        var hechos = 0;
        foreach (var dep in depositos)
        {
            ctx.Avance($"ajuste de stock inicial, depósito {dep} ({++hechos} de {depositos.Count})", 80);
            // The check matches voucher, start date, warehouse and remark, so a rerun skips
            // warehouses already adjusted; changing the remark text or the cut date makes earlier
            // adjustments invisible here and they would be posted again.
            var yaHecho = await db.NumeroAsync(
                $"SELECT COUNT(*) FROM MOV_ARTICULOS WHERE COMPRO = {FirebirdCrudo.Literal(ajuste)} AND FECHA = '{inicio}' " +
                $"AND DEPOSI = {dep} AND OBSERV = {observ}",
                ct);
            if (yaHecho > 0)
                continue;

            var nroint = await db.NumeroAsync("SELECT GEN_ID(GEN_NUM_MOV_ARTICULOS, 1) FROM RDB$DATABASE", ct);
            // The document number is "0001" plus the last eight digits of the internal number plus
            // "X"; 123456789 gives "000123456789X", so numbers equal modulo 100000000 share a
            // document number.
            var noprog = FirebirdCrudo.Literal($"0001{nroint % 100000000:00000000}X");
            await db.EjecutarAsync(
                "INSERT INTO MOV_ARTICULOS (NROINT, FECHA, COMPRO, NROCOM, DEPOSI, RESPON, NRODEP, INTDEP, NROCON, OBSERV) VALUES " +
                $"({nroint}, '{inicio}', {FirebirdCrudo.Literal(ajuste)}, {noprog}, {dep}, {respon}, {dep}, {nroint}, {nroint}, {observ})", ct);
            // Cada artículo entra con la cantidad y la ubicación de la foto.
            await db.EjecutarAsync(
                "INSERT INTO DET_MOV_ARTICULOS (NUMERO, NROINT, ARTICU, CANTID, TRANID, UBICAR, PREPAR) " +
                $"SELECT GEN_ID(GEN_NUM_DET_MOV_ARTICULOS, 1), {nroint}, s.CODART, s.CANT, 0, s.UBICAR, 0 " +
                $"FROM PG_CORTE_STOCK s WHERE s.DEPOSI = {dep}", ct);
            // Runs after the insert because the line numbers come from the generator inside the
            // SELECT; each line's control field copies its own number.
            await db.EjecutarAsync($"UPDATE DET_MOV_ARTICULOS SET CTRCOM = NUMERO WHERE NROINT = {nroint}", ct);
        }
        (ctx.Trabajo.Resultado ??= new()).AjustesDeStock = depositos.Count;
        ctx.Trabajo.Resultado.RenglonesDeStock =
            (int)await db.NumeroAsync("SELECT COUNT(*) FROM PG_CORTE_STOCK WHERE DEPOSI IS NOT NULL", ct);
        ctx.Bitacora($"Ajuste de stock inicial: {depositos.Count} depósitos, {ctx.Trabajo.Resultado.RenglonesDeStock:N0} renglones.");
    }

    /// <summary>
    /// Los códigos de saldo que la base declara en TEXTO1 y TEXTO2 de CORTEHISTO, sin repetir.
    /// Si la base no tiene ese parámetro, la lista queda vacía.
    /// </summary>
    private static async Task<List<string>> CodigosDeSaldoAsync(
        FirebirdCrudo db, CancellationToken ct)
    {
        var filas = await db.FilasAsync(
            "SELECT TEXTO1, TEXTO2 FROM PARAMETROS WHERE CODIGO = 'CORTEHISTO'", ct);
        var fila = filas.FirstOrDefault();
        // Duplicates differing only in case count as one; the first spelling seen is kept.
        return fila == null
            ? []
            : Codigos(fila[0]).Concat(Codigos(fila[1])).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private async Task SaldosAsync(
        Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        // Los saldos se cargan sobre la producción registrada en el paso anterior.
        var alias = ctx.Dato("alias_p") ?? throw new InvalidOperationException(
            "La producción no quedó registrada: repetí el paso anterior.");
        var foto = LeerFoto(ctx);
        // Both balance loads run inside one call under the seldetia identity and share one context
        // for this alias, so accounts are done before banks.
        var (cuentas, bancos) = await _operador.ComoSeldetiaAsync(alias, async servicios =>
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            var enCuentas = await CuentasCorrientesAsync(
                db, servicios, ctx, foto, c, ct);
            var enBancos = await GenerarLibroBanco(
                c, db, ct, servicios.GetRequiredService<IPkSequenceService>(), ctx, foto);
            return (enCuentas, enBancos);
        }, ct);
        (ctx.Trabajo.Resultado ??= new()).SaldosCuentas = cuentas;
        ctx.Trabajo.Resultado.SaldosBancos = bancos;
        // Total opening vouchers is the sum of both counts; the warnings list is kept apart.
        ctx.Trabajo.Resultado.ComprobantesDeSaldo = cuentas + bancos;
        ctx.Avance($"{cuentas:N0} cuentas corrientes y {bancos:N0} cuentas de banco con su saldo inicial", 100);
    }

    /// <summary>
    /// El turno de caja abierto para los saldos: el abierto de más número si lo hay; si no, se
    /// abre uno en la caja de menor número con el usuario seldetia. Devuelve 0 si falta la caja
    /// o el usuario.
    /// </summary>
    private static async Task<int> TurnoDeCajaAsync(
        SabioDbContext.SabioDbContext db, IServiceProvider servicios,
        ContextoPaso ctx, CancellationToken ct)
    {
        var abierto = await db.Movcajas.AsNoTracking().Where(m => m.Feccie == null).OrderByDescending(m => m.Nromov).Select(m => m.Nromov).FirstOrDefaultAsync(ct);
        // The highest-numbered open shift is reused, so repeated runs do not open a new shift each
        // time.
        if (abierto > 0)
            return abierto;

        // Nullable projection so an empty table gives null rather than 0, which could be a real
        // number.
        var caja = await db.Cajas.AsNoTracking().OrderBy(x => x.Numero).Select(x => (short?)x.Numero).FirstOrDefaultAsync(ct);
        var usuario = await db.Usuarios.AsNoTracking().Where(u => u.Login == "seldetia").Select(u => (short?)u.Numero).FirstOrDefaultAsync(ct);
        if (caja is null || usuario is null) return 0;

        var turno = await servicios.GetRequiredService<ICajasService>()
            .AbrirTurnoAsync(new CajasAbrirRequestDTO { NroCaja = caja.Value, NroUsuario = usuario.Value });
        if (turno.Success) ctx.Bitacora($"Se abrió un turno en la caja {caja} para los saldos.");
        // Re-reads the open shift instead of trusting the open call; if opening failed and none is
        // open, this yields 0, the same as a missing till or user.
        return await db.Movcajas.AsNoTracking().Where(m => m.Feccie == null).Select(m => m.Nromov).OrderByDescending(m => m).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Acota un campo de texto que el rotado no calculó, a lo que tenga la tabla: las demos
    /// vienen de bases distintas y lo que a una le entra a otra no.
    /// </summary>
    private static string Recortar(string texto, int largo) =>
        texto.Length <= largo ? texto : texto[..largo];

    private static void Avisar(ContextoPaso ctx, List<string> avisos)
    {
        // With no warnings the result object is left untouched and not created.
        if (avisos.Count == 0) return;
        ctx.Trabajo.Resultado ??= new();
        // Skips warnings already present, so repeating a step does not pile up duplicates.
        foreach (var a in avisos.Where(a => !ctx.Trabajo.Resultado.Avisos.Contains(a)))
            ctx.Trabajo.Resultado.Avisos.Add(a);
    }
}
