/*
 * Checks a finished cut against the snapshot taken from the origin. Stock, current-account
 * balances and bank-book balances are compared key by key in both the historic and the production
 * Firebird files, and then row counts are compared table by table. All results are stored in the
 * job's result object. Progress is reported at 10, 40, 70, 90 and 100 percent. When anything fails
 * to match, the step stops unless the job carries the parameter to continue anyway.
 */
using System.Text.Json;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// El paso final compara la histórica y la producción contra la foto del
/// origen: stock, cuentas corrientes y libro banco primero, y al final los
/// comprobantes de cada lado.
/// </summary>
public sealed partial class PlaygroundCorte : IProcesoLargo
{
    /// <summary>
    /// Absolute tolerance for money: balances that differ by up to 0.05 still count as matching.
    /// </summary>
    private static readonly decimal ToleranciaPlata = 0.05m;
    /// <summary>
    /// Stock quantities allow only a rounding-level gap of 0.0001.
    /// </summary>
    private static readonly decimal ToleranciaStock = 0.0001m;

    /// <summary>
    /// Reads the snapshot first, then opens raw connections to the historic file and the production
    /// file built from the same server.
    /// </summary>
    private async Task CuadreAsync(Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        var foto = LeerFoto(ctx);
        var hist = new FirebirdCrudo(c.Servidor, c.ArchivoH);
        var fab = new FirebirdCrudo(c.Servidor, c.ArchivoP);
        var cuadre = new List<PlaygroundCuadreDTO>();

        ctx.Avance("stock", 10);
        // The historic side must equal stock up to the cut, while production must equal total
        // stock including the opening adjustment. A repeated key in either list makes ToDictionary
        // throw.
        cuadre.Add(Comparar("Stock en la histórica (al corte)", foto.StockHastaCorte.ToDictionary(x => x.Clave, x => x.Cant), (await StockAsync(hist, null, ct)).ToDictionary(x => x.Clave, x => x.Cant), ToleranciaStock, "artículos"));
        cuadre.Add(Comparar("Stock en la producción (con el ajuste inicial)", foto.StockTotal.ToDictionary(x => x.Clave, x => x.Cant), (await StockAsync(fab, null, ct)).ToDictionary(x => x.Clave, x => x.Cant), ToleranciaStock, "artículos"));

        ctx.Avance("cuentas corrientes", 40);
        cuadre.Add(Comparar("Cuentas corrientes en la histórica", foto.CuentasHastaCorte.ToDictionary(x => x.Clave, x => x.Saldo), (await CuentasAsync(hist, "", ct)).ToDictionary(x => x.Clave, x => x.Saldo), ToleranciaPlata, "cuentas"));
        cuadre.Add(Comparar("Cuentas corrientes en la producción (con los saldos iniciales)", foto.CuentasTotal.ToDictionary(x => x.Clave, x => x.Saldo), (await CuentasAsync(fab, "", ct)).ToDictionary(x => x.Clave, x => x.Saldo), ToleranciaPlata, "cuentas"));

        ctx.Avance("libro banco", 70);
        // Bank numbers are turned into strings so they share Comparar's string-keyed dictionaries.
        cuadre.Add(Comparar("Libro banco en la histórica", foto.BancosHastaCorte.ToDictionary(x => x.Numero.ToString(), x => x.Saldo), (await BancosAsync(hist, "", ct)).ToDictionary(x => x.Numero.ToString(), x => x.Saldo), ToleranciaPlata, "cuentas"));
        cuadre.Add(Comparar("Libro banco en la producción (con los saldos iniciales)", foto.BancosTotal.ToDictionary(x => x.Numero.ToString(), x => x.Saldo), (await BancosAsync(fab, "", ct)).ToDictionary(x => x.Numero.ToString(), x => x.Saldo), ToleranciaPlata, "cuentas"));

        ctx.Avance("comprobantes de cada lado", 90);
        var codigos = await CodigosDeSaldoAsync(fab, ct);
        // Opening-adjustment voucher code, read from the CORTEHISTO parameter row; it falls back
        // to "" when no row exists.
        var ajuste = (await fab.ColumnaAsync("SELECT TRIM(MEMO1) FROM PARAMETROS WHERE CODIGO = 'CORTEHISTO'", ct)).FirstOrDefault() ?? "";
        var inicio = PlaygroundCorteBorrado.Fecha(c.Inicio);
        // When there are no opening-balance codes, "''" stands in so the IN clause below is still
        // valid SQL instead of "IN ()".
        var enCodigos = codigos.Count == 0 ? "''" : string.Join(", ", codigos.Select(FirebirdCrudo.Literal));
        var filas = new List<string>();
        var okFilas = true;
        // Every header table plus MOVCONTABLES in the historic file must have exactly as many rows
        // as the origin had up to the cut. A table missing from the snapshot counts as zero.
        foreach (var tabla in PlaygroundCorteBorrado.Cabeceras.Append("MOVCONTABLES"))
        {
            var (nh, nf) = (await hist.NumeroAsync($"SELECT COUNT(*) FROM {tabla}", ct), foto.HastaCorte.GetValueOrDefault(tabla));
            if (nh != nf) { okFilas = false; filas.Add($"{tabla} en la histórica: {nh:N0} y el origen tenía {nf:N0} hasta el corte"); }
        }
        // Production row counts leave out the opening-balance rows dated on the start date, so
        // what remains must equal the origin's rows after the cut.
        var lineas = new Dictionary<string, string>
        {
            ["MOVNOCONTABLES"] = "SELECT COUNT(*) FROM MOVNOCONTABLES",
            ["MOV_ARTICULOS"] = $"SELECT COUNT(*) FROM MOV_ARTICULOS WHERE NOT (COMPRO = {FirebirdCrudo.Literal(ajuste)} AND FECHA = '{inicio}')",
            ["MOVCONTABLES"] = $"SELECT COUNT(*) FROM MOVCONTABLES WHERE NOT (TRIM(COMPRO) IN ({enCodigos}) AND FECHA = '{inicio}')",
        };
        foreach (var (tabla, sql) in lineas)
        {
            var nf = await fab.NumeroAsync(sql, ct);
            var esperado = foto.Despues.GetValueOrDefault(tabla);
            if (nf != esperado) { okFilas = false; filas.Add($"{tabla} en la producción (sin los de saldo): {nf:N0} y el origen tenía {esperado:N0} después del corte"); }
        }
        long asientosH = await hist.NumeroAsync("SELECT COUNT(*) FROM ASIENTOS", ct);
        long asientosF = await fab.NumeroAsync("SELECT COUNT(*) FROM ASIENTOS", ct);
        // Extra entries in production beyond those after the cut are taken as opening balance. For
        // example, 1,250 in production against 1,200 after the cut shows "50 de saldo inicial",
        // and the note only appears when the figure is positive.
        var saldoInicial = asientosF - foto.Despues.GetValueOrDefault("ASIENTOS");
        cuadre.Add(new PlaygroundCuadreDTO
        {
            Que = "Comprobantes de cada lado",
            Origen = $"{foto.HastaCorte.GetValueOrDefault("ASIENTOS"):N0} asientos hasta el corte y {foto.Despues.GetValueOrDefault("ASIENTOS"):N0} después",
            Resultado = okFilas
                ? $"{asientosH:N0} en la histórica y {asientosF:N0} en la producción{(saldoInicial > 0 ? $" ({saldoInicial:N0} de saldo inicial)" : "")}"
                : $"{filas.Count} diferencias",
            Ok = okFilas,
            Diferencias = filas,
        });

        var trabajo = ctx.Trabajo;
        // Creates the result object only when it is missing, keeping whatever earlier steps stored
        // in it.
        var resultado = trabajo.Resultado ??= new PlaygroundCorteResultadoDTO();
        resultado.Cuadre = cuadre;
        resultado.Cuadra = cuadre.All(x => x.Ok);
        resultado.TablasSinRegla = foto.TablasSinRegla;
        var noCuadran = cuadre.Where(x => !x.Ok).Select(x => x.Que).ToList();
        ctx.Avance(resultado.Cuadra ? "todo cuadra" : "no cuadra: " + string.Join(", ", noCuadran), 100);
        // Se puede retomar a propósito, quedarse mirando las diferencias o
        // seguir igual: el parámetro queda y el trabajo sigue cuando se marca.
        if (!resultado.Cuadra && ctx.Trabajo.Parametros.GetValueOrDefault(ParamSeguirSinCuadre) != "1")
        {
            ctx.Detener("no_cuadra", $"No cuadra: {string.Join(", ", noCuadran)}. Revisá las diferencias; se puede retomar para seguir igual.");
        }
    }

    /// <summary>
    /// Compara clave por clave el origen con el resultado y anota cada
    /// diferencia que supere la tolerancia, junto con la cantidad y la suma de
    /// cada lado.
    /// </summary>
    private static PlaygroundCuadreDTO Comparar(string que, Dictionary<string, decimal> origen, Dictionary<string, decimal> resultado, decimal tolerancia, string unidad)
    {
        var falta = new List<string>();
        // Uses the union of keys, so a key present on only one side is read as 0 on the other.
        // With a tolerance of 0.05, origin 10.00 against 10.03 passes, but against 10.10 it is
        // listed.
        foreach (var clave in origen.Keys.Union(resultado.Keys))
        {
            var o = origen.GetValueOrDefault(clave);
            var r = resultado.GetValueOrDefault(clave);
            if (Math.Abs(o - r) > tolerancia) falta.Add($"{clave.Replace("|", " · ")}: origen {o:N2}, quedó {r:N2}");
        }
        return new PlaygroundCuadreDTO
        {
            Que = que,
            Origen = $"{origen.Count:N0} {unidad} · {origen.Values.Sum():N2}",
            Resultado = $"{resultado.Count:N0} {unidad} · {resultado.Values.Sum():N2}",
            Ok = falta.Count == 0,
            // Hasta cincuenta por cuadro, que es lo que alcanza para explicar una
            // diferencia sin llenar el reporte con la base entera.
            Diferencias = falta.Take(50).Append(falta.Count > 50 ? $"… y {falta.Count - 50:N0} más" : null).OfType<string>().ToList(),
        };
    }

    /// <summary>
    /// Compact (non-indented) serializer options, shared as one static instance.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// Inputs of the cut job. This step uses Servidor, ArchivoH, ArchivoP and Inicio.
    /// </summary>
    private sealed record Datos(
        string Origen, string Nombre, DateTime Corte, DateTime Inicio,
        IReadOnlyDictionary<string, string> Reglas,
        GlobalUsings.EmpresaConfig Servidor, string Carpeta, string Oculta, string Dir, string Fbk, string ArchivoH, string ArchivoP, string Id);
}
