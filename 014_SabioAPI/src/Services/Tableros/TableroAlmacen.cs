using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using QuataTia.DTOs.Tableros;
using SabioDbContext;
using System.Collections.Concurrent;
using System.Text.Json;

namespace SabioAPI.Services.Tableros;

public sealed class TableroAlmacen(ISabioDbContextFactory dbFactory)
{
    private const string CodigoBase = "TABLERO-";
    private const int Trozo = 20000;

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public sealed record Fila(
        string Codigo,
        TableroDefinicionDTO? Publicado,
        TableroDefinicionDTO? Borrador,
        bool Archivado)
    {
        /// <summary>
        /// Lo que el usuario está viendo ahora: el borrador si lo hay, si no lo
        /// publicado.
        /// </summary>
        public TableroDefinicionDTO? Vigente => Borrador ?? Publicado;
    }

    /// <summary>
    /// Todas las filas "TABLERO-NN" con sus dos versiones ya reunidas, por alias.
    /// Se guarda en caché durante un minuto y la invalidan todas las escrituras.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime caducidad, List<Fila> filas)> _listas = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan VidaLista = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Deep copy by a JSON round trip with the same options, so null properties are dropped just as
    /// when saving.
    /// </summary>
    public static TableroDefinicionDTO Clonar(TableroDefinicionDTO d)
        => JsonSerializer.Deserialize<TableroDefinicionDTO>(JsonSerializer.Serialize(d, Json), Json)!;

    public async Task<List<Fila>> ListarAsync(string alias, CancellationToken ct)
    {
        // The cached list is shared between callers and returned as is; it lives one minute and
        // every write goes through Olvidar.
        if (_listas.TryGetValue(alias, out var e) && e.caducidad > DateTime.UtcNow)
            return e.filas;

        await using var db = dbFactory.CreateDbContext(alias);

        // The database filter is wider than needed (it also brings TB rows) so the continuation
        // rows arrive in the same query; the exact header filter runs in memory.
        var todas = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo.StartsWith("TABLERO-") || p.Codigo.StartsWith("TB"))
            // Proyección y no entidad: solo el código, las dos memos y el campo que
            // marca el archivado.
            .Select(p => new { p.Codigo, p.Memo1, p.Memo2, p.Boole1 })
            .ToListAsync(ct);
        var filas = todas
            // Solo las cabeceras "TABLERO-NN"; las filas de continuación se
            // reúnen abajo.
            .Where(p => p.Codigo.Trim().StartsWith("TABLERO-", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Codigo)
            .ToList();

        // Cada cabecera TABLERO-NN sigue en las filas TBNN-2, TBNN-3 …
        var lista = new List<Fila>();
        foreach (var f in filas)
        {
            string codigo = f.Codigo.Trim();
            string prefijo = PrefijoTrozos(codigo);
            // Continuation rows are gathered by the TBNN- prefix and joined in numeric order, so
            // TB07-10 follows TB07-9 rather than TB07-1; suffixes that are not numbers count as 0
            // and are dropped.
            var de = todas
                .Where(p => p.Codigo.Trim().StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                .Select(p => (n: int.TryParse(p.Codigo.Trim()[prefijo.Length..], out int x) ? x : 0, p.Memo1, p.Memo2))
                .Where(t => t.n > 1)
                .OrderBy(t => t.n)
                .ToList();
            // Published and draft texts are rebuilt separately from Memo1 and Memo2 of the header
            // plus its continuations.
            var pub = Leer(f.Memo1 + string.Concat(de.Select(t => t.Memo1)));
            var bor = Leer(f.Memo2 + string.Concat(de.Select(t => t.Memo2)));
            // El código de fuera es la clave con la que se guardó, no el de dentro.
            if (pub is not null)
                pub.Codigo = codigo;
            if (bor is not null)
                bor.Codigo = codigo;
            // A header whose two memos are both empty or unreadable does not appear in the list.
            if (pub is not null || bor is not null)
                lista.Add(new Fila(codigo, pub, bor, f.Boole1 ?? false));
        }
        _listas[alias] = (DateTime.UtcNow + VidaLista, lista);
        return lista;
    }

    public async Task<Fila?> LeerAsync(string alias, string codigo, CancellationToken ct)
    {
        var lista = await ListarAsync(alias, ct);
        // A null code matches nothing, since no listed row has a null code.
        return lista.FirstOrDefault(f => string.Equals(f.Codigo, codigo?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public async Task<string?> SiguienteCodigoAsync(string alias, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        // A code counts as in use if it appears in Usecase or in Parametros, compared trimmed and
        // upper-cased.
        var usados = await db.Usecase.AsNoTracking()
            .Where(u => u.Codigo.StartsWith("TABLERO-"))
            .Select(u => u.Codigo)
            .ToListAsync(ct);
        var otros = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo.StartsWith("TABLERO-"))
            .Select(p => p.Codigo)
            .ToListAsync(ct);
        usados.AddRange(otros);
        var enUso = usados.Select(u => u.Trim().ToUpperInvariant()).ToHashSet();
        // Only two-digit codes TABLERO-01 … TABLERO-99 are offered; null means all 99 are taken.
        for (int n = 1; n <= 99; n++)
        {
            string candidato = $"{CodigoBase}{n:00}";
            if (!enUso.Contains(candidato))
                return candidato;
        }
        return null;
    }

    /// <summary>
    /// Guarda el borrador sin tocar la versión publicada.
    /// </summary>
    public Task GuardarBorradorAsync(string alias, TableroDefinicionDTO definicion, CancellationToken ct)
        => EscribirAsync(alias, definicion.Codigo, borrador: JsonSerializer.Serialize(definicion, Json),
                         publicado: null, tocarPublicado: false, nombre: definicion.Nombre, ct);

    /// <summary>
    /// Publica la definición y vacía el borrador.
    /// </summary>
    public Task PublicarAsync(string alias, TableroDefinicionDTO definicion, CancellationToken ct)
        => EscribirAsync(alias, definicion.Codigo, borrador: null,
                         publicado: JsonSerializer.Serialize(definicion, Json),
                         tocarPublicado: true, nombre: definicion.Nombre, ct);

    /// <summary>
    /// Vacía el borrador; la versión publicada se conserva.
    /// </summary>
    public Task DescartarBorradorAsync(string alias, string codigo, string nombre, CancellationToken ct)
        => EscribirAsync(alias, codigo, borrador: null, publicado: null, tocarPublicado: false, nombre: nombre, ct);

    /// <summary>
    /// Marca o desmarca como archivado el tablero en el campo Boole1 de su cabecera.
    /// </summary>
    public async Task ArchivarAsync(string alias, string codigo, bool archivado, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        // Exact comparison with no trimming: only the header row is marked, and a missing row
        // leaves everything unchanged and the cache intact.
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo, ct);
        if (fila is not null)
        {
            fila.Boole1 = archivado;
            await db.SaveChangesAsync(ct);
            Olvidar(alias);
        }
    }

    /// <summary>
    /// Quita las filas de un tablero, la cabecera y sus continuaciones. No guarda los
    /// cambios.
    /// </summary>
    internal static async Task QuitarFilasAsync(SabioDbContext.SabioDbContext db, string codigo, CancellationToken ct)
    {
        string prefijo = PrefijoTrozos(codigo);
        var viejas = await db.Parametros
            .Where(p => p.Codigo == codigo || p.Codigo.StartsWith(prefijo))
            .ToListAsync(ct);
        db.Parametros.RemoveRange(viejas);
    }

    public void Olvidar(string alias) => _listas.TryRemove(alias, out _);

    /// <summary>
    /// Assumes the code begins with "TABLERO-"; a shorter code throws on the slice.
    /// </summary>
    private static string PrefijoTrozos(string codigo)
        => "TB" + codigo[CodigoBase.Length..] + "-";

    private static TableroDefinicionDTO? Leer(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // A null result from a "null" JSON literal is returned as null, like an empty text.
            return JsonSerializer.Deserialize<TableroDefinicionDTO>(json, Json);
        }
        catch (JsonException ex)
        {
            // Unreadable JSON is logged and treated as if that version were absent, so a single
            // bad row does not break the whole list.
            MyLogger.logger.Warning(ex, "Tableros · una definición guardada no se puede leer");
            return null;
        }
    }

    private static List<string> Partir(string? texto)
    {
        if (string.IsNullOrEmpty(texto))
            return [];
        var trozos = new List<string>();
        // Splits into 20000-character pieces; for example, 45000 characters give three rows of
        // 20000, 20000 and 5000.
        for (int i = 0; i < texto.Length; i += Trozo)
            trozos.Add(texto.Substring(i, Math.Min(Trozo, texto.Length - i)));
        return trozos;
    }

    /// <summary>
    /// Escribe un tablero en una transacción. Con tocarPublicado=false solo se
    /// reescribe el borrador; con tocarPublicado=true se reescriben las dos versiones.
    /// </summary>
    private async Task EscribirAsync(string alias, string codigo, string? borrador, string? publicado, bool tocarPublicado, string nombre, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        // La estrategia de reintentos rechaza Database.BeginTransactionAsync a secas;
        // la transacción se delimita dentro de ella y se repite entera si hay un
        // reintento.
        await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // Un reintento empieza sin las entidades del intento anterior.
            db.ChangeTracker.Clear();
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            await EscribirFilasAsync(db, codigo, borrador, publicado, tocarPublicado, nombre, ct);
            await tx.CommitAsync(ct);
        });
        // The cache is cleared only after the commit, so a failed write leaves it as it was.
        Olvidar(alias);
    }

    private static async Task EscribirFilasAsync(SabioDbContext.SabioDbContext db, string codigo, string? borrador, string? publicado, bool tocarPublicado, string nombre, CancellationToken ct)
    {
        // New rows take the company number of the first Empresas row; that query throws if the
        // table is empty.
        short empres = await db.Empresas.Select(e => e.Numero).FirstAsync(ct);
        string prefijo = PrefijoTrozos(codigo);
        var actuales = await db.Parametros
            .Where(p => p.Codigo == codigo || p.Codigo.StartsWith(prefijo))
            .ToListAsync(ct);
        var nuevoMemo1 = tocarPublicado ? Partir(publicado) : null;
        var nuevoMemo2 = Partir(borrador);

        // At least one row is written, so even an empty draft and no published version leave the
        // header in place.
        int cantidad = Math.Max(Math.Max(nuevoMemo1?.Count ?? 0, nuevoMemo2.Count), 1);
        // A draft-only write must keep every row that still carries a published chunk, so the
        // count never drops below them; otherwise trailing published chunks would be deleted as
        // extras.
        if (!tocarPublicado)
        {
            // Se conservan todas las filas que guardan trozos de la versión publicada.
            int trozosPublicados = actuales.Count(e => !string.IsNullOrEmpty(e.Memo1));
            cantidad = Math.Max(cantidad, trozosPublicados);
        }

        for (int trozo = 1; trozo <= cantidad; trozo++)
        {
            // Chunk 1 is the header itself (TABLERO-NN); chunk n ≥ 2 goes in TBNN-n, e.g.
            // TABLERO-07 chunk 3 is stored as TB07-3.
            string cod = trozo == 1 ? codigo : prefijo + trozo;
            var fila = actuales.FirstOrDefault(e => e.Codigo.Trim() == cod);
            if (fila is null)
            {
                fila = new ParametrosModel { Empres = empres, Codigo = cod, Descri = string.Empty };
                db.Parametros.Add(fila);
            }
            // Las filas de continuación llevan una descripción propia para que un
            // listado de PARAMETROS no muestre filas sin identificar.
            fila.Descri = Recortar(trozo == 1 ? nombre : $"{codigo} (sigue {trozo})", 40);
            // ElementAtOrDefault yields null past the end of the draft, which clears Memo2 on rows
            // that only hold published chunks.
            fila.Memo2 = nuevoMemo2.ElementAtOrDefault(trozo - 1);
            if (tocarPublicado)
                fila.Memo1 = nuevoMemo1!.ElementAtOrDefault(trozo - 1);
        }

        // Quitar los trozos sobrantes.
        foreach (var extra in actuales.Where(e =>
            e.Codigo.Trim() != codigo &&
            int.TryParse(e.Codigo.Trim()[prefijo.Length..], out int n) && n > cantidad))
            db.Parametros.Remove(extra);

        // Las filas de continuación que han quedado vacías sobran.
        foreach (var p in actuales.Where(e => e.Codigo.Trim() != codigo && string.IsNullOrEmpty(e.Memo1) && string.IsNullOrEmpty(e.Memo2)))
            if (db.Entry(p).State != EntityState.Added)
                db.Parametros.Remove(p);

        await db.SaveChangesAsync(ct);
    }

    private static string Recortar(string texto, int largo)
    {
        texto = (texto ?? string.Empty).Trim();
        // Cuts to the first 40 characters after trimming, to fit the description field.
        return texto.Length <= largo ? texto : texto[..largo];
    }
}
