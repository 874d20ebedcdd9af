using SabioAPI.Services.Consola.Estructura;
using SabioAPI.Services.Consola.Estructura.Modelo;
using SabioAPI.Services.Esquema;
using QuataTia.DTOs.Consola;
using QuataTia.DTOs.Playground;
using SabioDbContext.Esquema;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.Playground.Fabrica;

public sealed partial class PlaygroundMigracion : IProcesoLargo
{
    /* Vistas, rutinas y triggers: los triggers apagados para cargar se prenden otra vez, entra el
       anexo del cliente (SQL de Postgres escrito a mano, tal cual) y lo propio de la copia se traduce. */
    private async Task ObjetosAsync(Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        Catalogo cat = LeerCatalogo(ctx);
        Propio propio = LeerPropio(ctx);
        PostgresCrudo pg = new(c.Pg, c.Destino);
        PlaygroundMigracionResultadoDTO r = Resultado(ctx);

        ctx.Avance("prendiendo los triggers del modelo", 5);
        foreach (string sql in propio.Diferido.Triggers)
            if (await pg.IntentarAsync(sql, ct) is { } falla) Avisar(r, sql + ": " + falla);

        // Los triggers activos de la copia que Postgres no tiene quedan sin portar hasta que se porten.
        HashSet<string> triggers = (await pg.FilasAsync("SELECT tgname FROM pg_trigger WHERE NOT tgisinternal", ct))
            .Select(f => f[0]!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<Disparador> activos = cat.Disparadores.Where(d => !d.Inactivo && !d.SinCuerpo && d.Tabla != null).ToList();
        r.TriggersPropios.Clear();
        r.SinPortar = activos.Where(d => !triggers.Contains(d.Nombre)).Select(d => d.Nombre + " (" + d.Tabla + ")").ToList();

        HashSet<string> delAnexo = new(StringComparer.OrdinalIgnoreCase);
        string anexo = RutaAnexo(c.Cliente);
        if (File.Exists(anexo))
        {
            ctx.Avance("anexo del cliente", 20);
            string sql = File.ReadAllText(anexo);
            if (await pg.IntentarAsync(sql, ct) is { } falla)
                Avisar(r, "Anexo " + anexo + ": " + falla);
            else
            {
                foreach (string tipo in new[] { "VIEW", "FUNCTION", "PROCEDURE" }) delAnexo.UnionWith(Creados(sql, tipo));
                HashSet<string> delAnexoTriggers = Creados(sql, "TRIGGER").ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (Disparador d in activos.Where(d => delAnexoTriggers.Contains(d.Nombre) && triggers.Add(d.Nombre)))
                {
                    r.SinPortar.Remove(d.Nombre + " (" + d.Tabla + ")");
                    r.TriggersPropios.Add(d.Nombre + " (anexo)");
                }
            }
        }

        ctx.Avance("lo propio de la copia", 40);
        await ObjetosPropiosAsync(c, pg, r, delAnexo, triggers, ct);
        await AvisarOrdenAsync(pg, cat, r, ct);
        ctx.Avance($"{r.TriggersPropios.Count} triggers y {r.ObjetosPropios.Count} objetos propios; {r.SinPortar.Count + r.ObjetosSinPortar.Count} sin portar", 100);
    }

    private async Task ObjetosPropiosAsync(Datos c, PostgresCrudo pg, PlaygroundMigracionResultadoDTO r, HashSet<string> delAnexo, HashSet<string> triggers, CancellationToken ct)
    {
        // The standard schema model, not the client's copy, decides which names belong to the
        // product.
        DbSchemaModel modelo = new SchemaModelLoader(rutaModelo).Cargar();
        // Nombres que ya están en Postgres por el estándar portado; si un objeto
        // nuestro se llama igual (Ayuda, por ejemplo), no se crea encima.
        HashSet<string> delProducto = modelo.Procedures.Select(x => x.Name).Concat(modelo.Views.Select(x => x.Name)).Concat(modelo.Functions.Select(x => x.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Los objetos propios y triggers se leen de la copia restaurada.
        DbSchemaModel copia = await LiveSchemaReader.LeerCadenaAsync(
            new FirebirdCrudo(c.Servidor, c.Copia).Cadena, c.Cliente, ct);
        Dictionary<string, IReadOnlyList<FuncionArgumentoInfo>> args = copia.FunctionArguments
            .GroupBy(a => a.Function).ToDictionary(g => g.Key, g => (IReadOnlyList<FuncionArgumentoInfo>)g.ToList());
        Dictionary<string, IReadOnlyList<ProcedimientoParametroInfo>> pars = copia.ProcedureParameters
            .GroupBy(a => a.Procedure).ToDictionary(g => g.Key, g => (IReadOnlyList<ProcedimientoParametroInfo>)g.ToList());
        Dictionary<string, IReadOnlyList<VistaColumnaInfo>> cols = copia.ViewColumns
            .GroupBy(a => a.View).ToDictionary(g => g.Key, g => (IReadOnlyList<VistaColumnaInfo>)g.ToList());
        TraductorFirebird.Contexto contexto = TraductorFirebird.Modelo(copia);

        // Lo que no entra se explica al final: el nombre y por qué.
        Dictionary<string, string> errores = new(StringComparer.OrdinalIgnoreCase);
        // Cleared first so a repeated run of this step does not accumulate names from an earlier
        // run.
        r.ObjetosPropios.Clear();

        // Las funciones externas (UDF): en Postgres las hay de varias (SUBSTR,
        // SUBSTRING, GETTIMESTAMP, ISDIGIT, EXP, LEFT…) y sus firmas siguen
        // el catálogo de Firebird, así que la que está se toma por nombre y,
        // si no está, se explica.
        foreach (FuncionInfo udf in copia.Functions.Where(f => f.IsExternal))
        {
            // The name is lowercased because Postgres keeps unquoted function names in lowercase;
            // any overload with that name counts as present.
            long existe = await pg.NumeroAsync("SELECT count(*) FROM pg_proc WHERE proname = " + PostgresCrudo.Literal(udf.Name.ToLowerInvariant()), ct);
            if (existe > 0) r.ObjetosPropios.Add(udf.Name + " (UDF: la de Postgres)");
            else errores[udf.Name] = "función externa (UDF) de Firebird sin una igual en Postgres";
        }

        // Del anexo: los que traen código se instalan; el resto se explica.
        List<string> fuentes = copia.Functions.Where(f => !f.IsExternal && !delProducto.Contains(f.Name) && Mayusculas(args, f))
            .Select(f => DdlScriptBuilder.CrearOModificarFuncion(f, args.GetValueOrDefault(f.Name) ?? []))
            .Concat(copia.Procedures.Where(p => !p.IsExternal && !delProducto.Contains(p.Name) && Mayusculas(pars, p) && delAnexo.Contains(p.Name) == false && !MayusculasSalida(pars, p))
                .Select(p => DdlScriptBuilder.CrearOModificarProcedimiento(p, pars.GetValueOrDefault(p.Name) ?? [])))
            .Concat(copia.Views.Where(v => !delProducto.Contains(v.Name) && Mayusculas(cols, v) && delAnexo.Contains(v.Name) == false)
                .Select(v => DdlScriptBuilder.CrearOModificarVista(v, cols.GetValueOrDefault(v.Name) ?? [])))
            .ToList();
        List<TraductorFirebird.Objeto> faltan = new();
        foreach (TraductorFirebird.Objeto objeto in fuentes.Select(s => TraductorFirebird.Traducir(s, contexto)))
        {
            // An empty Sql means the translator gave up; its warnings become the reason the object
            // was not ported, and it is never sent to Postgres.
            if (objeto.Sql.Length == 0) { errores[objeto.Nombre] = string.Join("; ", objeto.Avisos); continue; }
            faltan.Add(objeto);
            foreach (string aviso in objeto.Avisos) Avisar(r, objeto.Nombre + " (propio, traducido): " + aviso);
        }
        // Si el orden de aparición deja alguno antes de lo que usa, se reintenta
        // después de los que sí entraron (hasta que no avance).
        for (int pasada = 0; pasada < 3 && faltan.Count > 0; pasada++)
        {
            List<TraductorFirebird.Objeto> siguen = new();
            foreach (TraductorFirebird.Objeto objeto in faltan)
            {
                var falla = await pg.IntentarAsync(objeto.Sql, ct);
                if (falla is not null) { siguen.Add(objeto); errores[objeto.Nombre] = falla; }
                else { r.ObjetosPropios.Add(objeto.Nombre); errores.Remove(objeto.Nombre); }
            }
            if (siguen.Count == faltan.Count) break;
            faltan = siguen;
        }

        // Un objeto que de plano dejó de estar en la base estándar (más el
        // anexo) solo sobreviviría en esta copia: se explica, para que una
        // actualización próxima se dé cuenta.
        foreach (string nombre in errores.Keys.Where(SabioDbContext.Esquema.Retirados.Objetos.Contains).ToList())
        {
            Avisar(r, nombre + ": salió de la base estándar y no entra en Postgres (" + errores[nombre] + "); no se porta.");
            errores.Remove(nombre);
        }
        r.ObjetosSinPortar = errores.Select(e => e.Key + ": " + e.Value).ToList();

        // Los triggers propios se traducen con las mismas reglas que los del anexo.
        foreach (TriggerInfo triggerInfo in copia.Triggers.Where(t => t.Source.Length > 0 && triggers.Add(t.Name)))
        {
            string cual = triggerInfo.Name + " (" + triggerInfo.Table + ")";
            // relkind 'r' limits the match to ordinary tables; the name is lowercased to match
            // unquoted Postgres identifiers.
            long tabla = await pg.NumeroAsync("SELECT count(*) FROM pg_class WHERE relname = " + PostgresCrudo.Literal(triggerInfo.Table.ToLowerInvariant()) + " AND relkind = 'r'", ct);
            if (tabla == 0)
            {
                // La tabla del trigger no trae datos, así que Postgres
                // no la creó.
                r.SinPortar.Remove(cual);
                Avisar(r, triggerInfo.Name + ": su tabla " + triggerInfo.Table + " no está en Postgres (vacía en esta base); no se porta.");
                continue;
            }
            TraductorFirebird.Objeto objeto = TraductorFirebird.Traducir(DdlScriptBuilder.CrearOModificarTrigger(triggerInfo), contexto);
            string? falla = objeto.Sql.Length == 0 ? string.Join("; ", objeto.Avisos) : await pg.IntentarAsync(objeto.Sql, ct);
            if (falla is null)
            {
                r.TriggersPropios.Add(triggerInfo.Name + " (traducido)");
                r.SinPortar.Remove(cual);
                foreach (string aviso in objeto.Avisos) Avisar(r, triggerInfo.Name + " (trigger propio, traducido): " + aviso);
            }
            else
            {
                // The failure reason is appended to the existing SinPortar entry only when the
                // trigger is already listed there; otherwise nothing is recorded.
                int pos = r.SinPortar.IndexOf(cual);
                if (pos >= 0) r.SinPortar[pos] = cual + " — " + falla;
            }
        }
    }

    /* El catálogo leído trae los nombres en mayúsculas y DdlScriptBuilder los escribe sin comillas;
       el traductor los pasa a minúsculas, como Postgres guarda un nombre sin comillas. Solo un nombre
       que en Firebird se escribió sin comillas (una palabra: letras, números, _ y $) llega igual:
       uno entre comillas (espacios, acentos, signos) no se puede reescribir así. */
    private static bool Mayusculas(string nombre) => Regex.IsMatch(nombre, @"^[A-Z][A-Z0-9_$]*$");

    // El argumento sin nombre de una función es su retorno.
    internal static bool Mayusculas(Dictionary<string, IReadOnlyList<FuncionArgumentoInfo>> args, FuncionInfo f)
        => Mayusculas(f.Name) && (args.GetValueOrDefault(f.Name) ?? []).All(a => a.ArgumentName.Length == 0 || Mayusculas(a.ArgumentName));

    // Las entradas se pasan por posición; las salidas las mira MayusculasSalida.
    internal static bool Mayusculas(Dictionary<string, IReadOnlyList<ProcedimientoParametroInfo>> pars, ProcedimientoInfo p)
        => Mayusculas(p.Name) && (pars.GetValueOrDefault(p.Name) ?? []).Where(x => x.Direction == "1").All(x => Mayusculas(x.Name));

    internal static bool Mayusculas(Dictionary<string, IReadOnlyList<VistaColumnaInfo>> cols, VistaInfo v)
        => Mayusculas(v.Name) && (cols.GetValueOrDefault(v.Name) ?? []).All(c => Mayusculas(c.Column));

    // Las salidas (Direction "2") son las columnas que leen quienes llaman: con una escrita entre
    // comillas, la tabla que devuelve en Postgres ya no se llama igual y el procedimiento queda afuera.
    internal static bool MayusculasSalida(Dictionary<string, IReadOnlyList<ProcedimientoParametroInfo>> pars, ProcedimientoInfo p)
        => (pars.GetValueOrDefault(p.Name) ?? []).Any(x => x.Direction == "2" && !Mayusculas(x.Name));

    // Firebird dispara por posición y Postgres por nombre: si el orden de
    // los triggers de una tabla cambia, se avisa.
    private static async Task AvisarOrdenAsync(PostgresCrudo pg, Catalogo cat, PlaygroundMigracionResultadoDTO r, CancellationToken ct)
    {
        // tgisinternal excludes triggers Postgres creates itself, such as those backing foreign
        // keys.
        HashSet<string> enPg = (await pg.FilasAsync("SELECT tgname FROM pg_trigger WHERE NOT tgisinternal", ct)).Select(f => f[0]).ToHashSet();
        // Only active triggers that exist in Postgres and share a table and type with another are
        // compared; a lone trigger has no order to lose.
        foreach (IGrouping<(string, int), Disparador> grupo in cat.Disparadores
            .Where(d => !d.Inactivo && d.Tabla != null && enPg.Contains(d.Nombre.ToLowerInvariant()))
            .GroupBy(d => (d.Tabla!, d.Tipo)).Where(g => g.Count() > 1))
        {
            // Firebird order is by position, with the name as tie-breaker for equal positions.
            List<string> enFb = grupo.OrderBy(d => d.Posicion).ThenBy(d => d.Nombre, StringComparer.Ordinal).Select(d => d.Nombre).ToList();
            // Postgres fires triggers of the same event alphabetically by name, so the expected
            // order is the lowercased names compared ordinally.
            List<string> enPgOrden = grupo.OrderBy(d => d.Nombre.ToLowerInvariant(), StringComparer.Ordinal).Select(d => d.Nombre).ToList();
            if (!enFb.SequenceEqual(enPgOrden))
                Avisar(r, $"Triggers de {grupo.Key.Item1}: en Firebird corren {string.Join(", ", enFb)} y en Postgres {string.Join(", ", enPgOrden)}.");
        }
    }

    private async Task EntregaAsync(Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        PlaygroundMigracionResultadoDTO r = Resultado(ctx)!;
        PostgresCrudo pg = new(c.Pg, c.Destino);
        // Bytes to whole megabytes with integer division; for example 1,610,612,736 bytes gives
        // 1536 MB.
        r.TamanoPostgresMb = await pg.NumeroAsync("SELECT pg_database_size(current_database())", ct) / (1024 * 1024);
        ctx.Avance("borrando la copia de trabajo", 50);
        // The size is read before the working copy and directory are deleted, so a failure during
        // cleanup still leaves the size in the result.
        await BorrarCopiaAsync(c.Servidor, c.Copia);
        if (Directory.Exists(c.Dir)) Directory.Delete(c.Dir, recursive: true);
        await pg.EjecutarAsync(Marcar(null), ct);
        ctx.Bitacora($"{c.Destino}: {r.TamanoPostgresMb:N0} MB en Postgres (el origen tenía {r.TamanoOrigenMb:N0} MB).");
        ctx.Avance(c.Destino + " lista en el Postgres del Playground (" + r.TamanoPostgresMb.ToString("N0") + " MB)", 100);
    }
}
