using System.Data.Common;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Npgsql;
using NpgsqlTypes;

namespace SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// La copia de verdad: lee la base Firebird de un cliente y la vuelca, tabla por tabla, en una base
/// Postgres del playground (cli_*). Se saltea las tablas que ya están entregadas o vacías —así, si se
/// cae, se sigue desde donde iba— y al cerrar totaliza las filas y los textos a los que hubo que
/// sacarles caracteres nulos.
/// </summary>
public sealed partial class PlaygroundMigracion : IProcesoLargo
{
    private async Task ImportarAsync(ContextoPaso ctx, Datos c, CancellationToken ct)
    {
        var catalogo = LeerCatalogo(ctx);
        var firebird = new FirebirdCrudo(c.Servidor, c.Copia);
        var postgres = new PostgresCrudo(c.Pg, c.Destino);
        var propio = LeerPropio(ctx);
        var vacias = propio.Vacias.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var clave = ColumnasClave(catalogo);

        for (var i = 0; i < catalogo.Tablas.Count; i++)
        {
            var tabla = catalogo.Tablas[i];
            // A table is skipped when a "datos:" note already exists or it is listed as empty, so
            // a rerun after a failure resumes at the first table without a note.
            if (ctx.Dato($"datos:{tabla.Nombre}") is not null || vacias.Contains(tabla.Nombre)) continue; // ya entregada (o vacía): no se repite
            // Progress is the share of tables already passed: with 8 tables, the third (i = 2)
            // reports 2 * 100 / 8 = 25.
            ctx.Avance($"{tabla.Nombre} ({i + 1} de {catalogo.Tablas.Count})", i * 100 / catalogo.Tablas.Count);
            var copiado = await CopiarTablaAsync(firebird, postgres, tabla, clave, ctx, i * 100 / catalogo.Tablas.Count, ct);
            if (copiado.nulos > 0) ctx.Bitacora($"{tabla.Nombre}: {copiado.nulos:N0} textos tenían caracteres nulos (\\0), que Postgres no admite: se sacaron.");
            // The note is written only after the copy returns, so a table that fails midway has no
            // note and is copied again on the next run.
            ctx.Anotar($"datos:{tabla.Nombre}", string.Create(CultureInfo.InvariantCulture, $"{copiado.filas}|{copiado.nulos}")); // filas e impurezas por tabla: se totalizan al cerrar
        }

        var res = Resultado(ctx);
        // Tables with no note (the empty ones) count as "0"; a note without a second part counts
        // no stripped texts.
        var detallaron = catalogo.Tablas.Select(t => (ctx.Dato($"datos:{t.Nombre}") ?? "0").Split('|')).ToList(); // [filas, sucias]
        res.Filas = detallaron.Sum(t => long.Parse(t[0], CultureInfo.InvariantCulture));
        var sucias = detallaron.Sum(t => t.Length > 1 ? long.Parse(t[1], CultureInfo.InvariantCulture) : 0);
        if (sucias > 0) Avisar(res, $"{sucias:N0} textos tenían caracteres nulos (\\0), que Postgres no admite: se sacaron (ver la bitácora).");
        ctx.Avance($"{res.Filas:N0} filas en {catalogo.Tablas.Count} tablas", 100);
    }

    /// <summary>La clase de tipo de una columna en la base destino.</summary>
    private enum Clase { Smallint, Integer, Bigint, Numeric, Real, Doble, Fecha, Hora, Momento, Texto, Bytes, Booleano }
}
