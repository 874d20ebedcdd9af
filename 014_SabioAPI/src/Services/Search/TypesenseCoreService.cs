/*
 * Keeps per-alias Typesense collections in step with database tables for eight entity kinds, and
 * answers keyword searches over them by returning entity keys rather than documents.
 * EnsureAllIndexedAsync creates or recreates each collection from its schema, then bulk-upserts
 * every row unless the collection already holds documents; UpsertAsync and DeleteAsync then keep
 * single documents current. BuscarAsync maps an entity name to its collection, ranks hits per word
 * and intersects multi-word results. Each entity has a mapper from its model to a document class,
 * and that class's JSON names must agree with the schema fields and the query profile used for
 * that collection.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using SabioAPI.SabioIA;
using SabioAPI.SabioIA.Services;
using QuataTia;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Typesense;

namespace SabioAPI.Services.Search;

/// <summary>
/// Typesense para USECASE, COMPROBANTES, PARAMETROS, GRUPOS, USUARIOS, VENDEDORES, CUENTAS y PERMISOS (colecciones namespaced por alias).
/// </summary>
public sealed class TypesenseCoreService : ICoreSearchService
{
    /// <summary>
    /// Every collection name begins with this prefix, then the normalized alias, then the entity,
    /// so each alias gets its own set of collections, for example "core_demo_grupos_v1".
    /// </summary>
    private const string CollectionPrefix = "core_";
    /// <summary>
    /// Version suffix for every collection except usecase. Raising it changes the collection names,
    /// so the next EnsureAllIndexedAsync finds no collection under the new name, creates it and
    /// fills it from the database.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Separate version for the usecase collection, whose names end in "_v3" while the other seven
    /// end in "_v1".
    /// </summary>
    private const int UsecaseSchemaVersion = 3;
    /// <summary>
    /// Number of documents sent per import call during a full load, and also passed to the client
    /// as its batch size. For example, 4500 rows go out as 2000, 2000 and 500.
    /// </summary>
    private const int ImportBatchSize = 2000;
    /// <summary>
    /// Largest page requested from Typesense. Callers that ask for more hits are served across
    /// several pages, and the orphan scan pages through a collection at this size.
    /// </summary>
    private const int SearchMaxPerPage = 250;

    /// <summary>
    /// Shared by indexing, single-document updates, deletes and searches. No call here disposes it.
    /// </summary>
    private readonly ITypesenseClient _client;
    /// <summary>
    /// Each database read opens its own context for the normalized alias and disposes it when the
    /// calling method ends.
    /// </summary>
    private readonly ISabioDbContextFactory _dbFactory;

    /// <summary>
    /// Holds only the two injected dependencies. The collections are not touched until
    /// EnsureAllIndexedAsync or a search runs.
    /// </summary>
    public TypesenseCoreService(ITypesenseClient client, ISabioDbContextFactory dbFactory)
    {
        _client = client;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Null becomes empty, then surrounding spaces are trimmed and the text lowercased, so "  Demo
    /// " and "demo" address the same collections.
    /// </summary>
    private static string AliasNorm(string alias) => (alias ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>Sólo caracteres válidos en IDs de Typesense (paginado, etc.).</summary>
    private static string SanitizeId(string s) =>
        Regex.Replace(s ?? string.Empty, @"[^a-zA-Z0-9_\-]", "_", RegexOptions.None, TimeSpan.FromMilliseconds(500));

    /// <summary>
    /// Runs the eight entity loaders one after another, each awaited before the next starts. An
    /// exception that escapes one loader (for example from a database query) skips the loaders
    /// after it. A null or blank alias does nothing at all.
    /// </summary>
    public async Task EnsureAllIndexedAsync(string alias, CancellationToken ct, bool forceReindex)
    {
        string a = AliasNorm(alias);
        if (string.IsNullOrEmpty(a))
            return;

        await EnsureUsecaseAsync(a, ct, forceReindex);
        await EnsureComprobantesAsync(a, ct, forceReindex);
        await EnsureParametrosAsync(a, ct, forceReindex);
        await EnsureGruposAsync(a, ct, forceReindex);
        await EnsureUsuariosAsync(a, ct, forceReindex);
        await EnsureVendedoresAsync(a, ct, forceReindex);
        await EnsureCuentasAsync(a, ct, forceReindex);
        await EnsurePermisosAsync(a, ct, forceReindex);
    }

    /// <summary>
    /// Returns up to topK entity keys, in Typesense ranking order, for a free-text query. It
    /// returns an empty list for a blank alias or query, a topK of zero or less, an unknown entity,
    /// cancellation or any search failure.
    /// </summary>
    public async Task<List<string>> BuscarAsync(
        string alias,
        string entidad,
        string query,
        int topK,
        string? filterBy = null,
        CancellationToken ct = default)
    {
        string a = AliasNorm(alias);
        // Normalized the same way as the alias, so " Usuarios" selects the usuarios collection.
        // Names outside the eight known entities make CollectionForEntity return null.
        string ent = (entidad ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(a) || topK <= 0)
            return new List<string>();

        string q = (query ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(q))
            return new List<string>();

        string? collection = CollectionForEntity(a, ent);
        if (collection == null)
            return new List<string>();

        try
        {
            List<string> keys = new List<string>();
            // Splits only on the space character, so a tab stays inside a term. Example: "  iva
            // ventas " gives ["iva", "ventas"].
            string[] terms = q.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (terms.Length == 0)
                return new List<string>();

            // Búsqueda compuesta: ranking en Typesense por palabra;
            // luego intersección AND en orden del término más específico (menor N de hits).
            // Las entidades ligeras (parametros/grupos/usuarios/vendedores/cuentas) buscan la consulta completa y omiten la cascada.
            if (terms.Length > 1
                && (ent == "parametros"
                    || ent == "grupos"
                    || ent == "usuarios"
                    || ent == "vendedores"
                    || ent == "cuentas"))
            {
                // These five entities send the whole multi-word query as a single Typesense query
                // and let the server rank across all the words, skipping the per-term intersection
                // below.
                await CollectSearchHitsAsync(collection, q, filterBy, topK, keys, ent, ct);
                return keys;
            }

            if (terms.Length == 1)
            {
                // A single word needs no intersection, so its ranked hits are the result.
                await CollectSearchHitsAsync(collection, terms[0], filterBy, topK, keys, ent, ct);
                return keys;
            }

            // Asks Typesense, concurrently, for the match count of each term on its own (one hit
            // per page, same caller filter) and orders the terms from fewest to most matches.
            // Example: "factura venta" with counts 120 and 40 becomes ["venta", "factura"].
            // OrderBy is stable, so terms with equal counts keep their query order.
            string[] orderedTerms = (await Task.WhenAll(terms.Select(async t =>
            {
                SearchParameters spOne = BuildSearchParams(collection, t, perPage: 1);
                spOne.FilterBy = filterBy;
                int found = await SearchFoundCountAsync(collection, ent, spOne, ct);
                return (Term: t, Found: found);
            })))
                .OrderBy(x => x.Found)
                .Select(x => x.Term)
                .ToArray();

            // Paso 1: hits para el término más específico (menor N en Typesense).
            await CollectSearchHitsAsync(collection, orderedTerms[0], filterBy, topK, keys, ent, ct);
            // If the most selective term matches nothing, no key can survive the intersection, so
            // the remaining terms are not searched.
            if (keys.Count == 0)
                return keys;

            // Each later term narrows the current key list. The loop stops early as soon as no
            // keys remain.
            for (int i = 1; i < orderedTerms.Length && keys.Count > 0; i++)
            {
                // Caps how many ids go into one id filter. Example: 230 keys are checked in chunks
                // of 100, 100 and 30.
                const int FilterChunkSize = 100;
                HashSet<string> verified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int c = 0; c < keys.Count; c += FilterChunkSize)
                {
                    List<string> chunk = keys.Skip(c).Take(FilterChunkSize).ToList();
                    // For the entities that reach this point, every key is turned into a document
                    // id. Parametros has no id filter, but multi-word parametros queries have
                    // already returned through the single whole-query search above.
                    string? idFilter = BuildIdFilterForEntity(ent, chunk);
                    if (idFilter == null)
                        continue;

                    // The caller's filter is kept and joined to the id list with "&&", so a key
                    // survives only if it still passes the original filter and also matches this
                    // term.
                    string filterForOther = filterBy == null ? idFilter : filterBy + " && " + idFilter;
                    List<string> sub = new List<string>();
                    // At most chunk.Count documents can match an id filter of chunk.Count ids, so
                    // that is the number of hits requested.
                    await CollectSearchHitsAsync(
                        collection,
                        orderedTerms[i],
                        filterForOther,
                        chunk.Count,
                        sub,
                        ent,
                        ct);
                    foreach (string id in sub)
                        verified.Add(id);
                }

                // Keeps only keys that matched every term so far, preserving the ranking order
                // produced by the most selective term. Membership is tested without regard to
                // case.
                keys = keys.Where(k => verified.Contains(k)).ToList();
            }

            return keys;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested through ct yields an empty list instead of an exception. An
            // OperationCanceledException raised while ct is not cancelled falls through to the
            // general handler below.
            return new List<string>();
        }
        catch (Exception ex)
        {
            // Any other error is logged with entity and alias and turned into an empty list, so to
            // the caller a failed search looks the same as a search with no matches.
            Comunes.MyLogger.logger.Warning(ex, "[TypesenseCore] BuscarAsync falló entidad={Entidad} alias={Alias}", ent, a);
            return new List<string>();
        }
    }

    /// <summary>
    /// Re-reads one row from the database by its key and either upserts its document or, when the
    /// row no longer exists (or, for permisos, no longer qualifies), deletes the document. Unknown
    /// entities, null keys and keys of the wrong shape do nothing.
    /// </summary>
    public async Task UpsertAsync(string alias, string entidad, object key, CancellationToken ct = default)
    {
        string a = AliasNorm(alias);
        string ent = (entidad ?? string.Empty).Trim().ToLowerInvariant();
        string? collection = CollectionForEntity(a, ent);
        if (collection == null || key == null)
            return;

        try
        {
            using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(a);
            // Each case derives the document id exactly as the matching To*Doc mapper does, so a
            // delete here removes the same document that a load created.
            switch (ent)
            {
                case "usecase":
                    {
                        // Usecase keys must already be strings. Any other key type leaves the
                        // index unchanged without logging.
                        if (key is not string cod)
                            break;
                        UsecaseModel? u = await db.Usecase.AsNoTracking().FirstOrDefaultAsync(x => x.Codigo == cod, ct);
                        if (u == null)
                        {
                            // The row is gone, so its document is removed under the sanitized
                            // code. A document that is already absent is not treated as an error.
                            await TryDeleteDocAsync(collection, SanitizeId(cod));
                        }
                        else
                        {
                            CoreUsecaseDoc doc = ToUsecaseDoc(u);
                            await ImportSingleAsync(collection, doc, ct);
                        }

                        break;
                    }
                case "comprobantes":
                    {
                        if (key is not string cc)
                            break;
                        ComprobantesModel? c = await db.Comprobantes.AsNoTracking().FirstOrDefaultAsync(x => x.Codigo == cc, ct);
                        if (c == null)
                        {
                            await TryDeleteDocAsync(collection, SanitizeId(cc));
                        }
                        else
                        {
                            CoreComprobanteDoc doc = ToComprobanteDoc(c);
                            await ImportSingleAsync(collection, doc, ct);
                        }

                        break;
                    }
                case "parametros":
                    {
                        // Parametros keys are text of the form "empres|codigo". Example: "3|ABC"
                        // looks up Empres 3 with Codigo "ABC" and uses document id "3_ABC".
                        if (!TryParseParametrosKey(key, out short empPar, out string codPar))
                            break;
                        ParametrosModel? p = await db.Parametros.AsNoTracking()
                            .FirstOrDefaultAsync(x => x.Empres == empPar && x.Codigo == codPar, ct);
                        if (p == null)
                        {
                            await TryDeleteDocAsync(collection, ParametroDocId(empPar, codPar));
                        }
                        else
                        {
                            await ImportSingleAsync(collection, ToParametroDoc(p), ct);
                        }

                        break;
                    }
                case "grupos":
                    {
                        // Accepts a boxed short or any text that parses as one. The document id is
                        // the number written in invariant culture.
                        if (!TryParseShortKey(key, out short gn))
                            break;
                        GruposModel? g = await db.Grupos.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == gn, ct);
                        if (g == null)
                        {
                            await TryDeleteDocAsync(collection, gn.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            await ImportSingleAsync(collection, ToGrupoDoc(g), ct);
                        }

                        break;
                    }
                case "usuarios":
                    {
                        if (!TryParseShortKey(key, out short un))
                            break;
                        UsuariosModel? u = await db.Usuarios.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == un, ct);
                        if (u == null)
                        {
                            await TryDeleteDocAsync(collection, un.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            await ImportSingleAsync(collection, ToUsuarioDoc(u), ct);
                        }

                        break;
                    }
                case "vendedores":
                    {
                        if (!TryParseShortKey(key, out short vn))
                            break;
                        VendedoresModel? v = await db.Vendedores.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == vn, ct);
                        if (v == null)
                        {
                            await TryDeleteDocAsync(collection, vn.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            await ImportSingleAsync(collection, ToVendedorDoc(v), ct);
                        }

                        break;
                    }
                case "cuentas":
                    {
                        // Cuentas are looked up by Numint. The key may be a boxed int or numeric
                        // text.
                        if (!TryParseIntKey(key, out int cn))
                            break;
                        CuentasModel? c = await db.Cuentas.AsNoTracking().FirstOrDefaultAsync(x => x.Numint == cn, ct);
                        if (c == null)
                        {
                            await TryDeleteDocAsync(collection, cn.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            await ImportSingleAsync(collection, ToCuentaDoc(c), ct);
                        }

                        break;
                    }
                case "permisos":
                    {
                        if (key is not string perm)
                            break;
                        UsecaseModel? u = await db.Usecase.AsNoTracking().FirstOrDefaultAsync(x => x.Codigo == perm, ct);
                        // Mirrors the filter in EnsurePermisosAsync: tree nodes and codes starting
                        // with "#" are removed from the permisos collection instead of being
                        // indexed, so a row that turns into a node disappears from it.
                        if (u == null || u.Esnodo == true || (u.Codigo?.StartsWith("#") ?? false))
                        {
                            await TryDeleteDocAsync(collection, SanitizeId(perm));
                        }
                        else
                        {
                            await ImportSingleAsync(collection, ToPermisoDoc(u), ct);
                        }

                        break;
                    }
            }
        }
        catch (Exception ex)
        {
            // All failures, cancellation included, are logged and swallowed, so a caller never
            // sees an exception from this method.
            Comunes.MyLogger.logger.Warning(ex, "[TypesenseCore] UpsertAsync entidad={Entidad} alias={Alias}", ent, a);
        }
    }

    /// <summary>
    /// Removes a single document without reading the database. The id is built the same way the
    /// mappers build it, and keys that fail to parse complete without doing anything.
    /// </summary>
    public Task DeleteAsync(string alias, string entidad, object key, CancellationToken ct = default)
    {
        string a = AliasNorm(alias);
        string ent = (entidad ?? string.Empty).Trim().ToLowerInvariant();
        string? collection = CollectionForEntity(a, ent);
        if (collection == null || key == null)
            return Task.CompletedTask;

        // Unlike UpsertAsync, usecase, comprobantes and permisos accept any key type here, because
        // the key is converted with ToString before it is sanitized.
        return ent switch
        {
            "usecase" or "comprobantes" => TryDeleteDocAsync(collection, SanitizeId(key.ToString()!)),
            "parametros" when TryParseParametrosKey(key, out short ep, out string cp) => TryDeleteDocAsync(collection, ParametroDocId(ep, cp)),
            "grupos" or "usuarios" or "vendedores" when TryParseShortKey(key, out short sh) => TryDeleteDocAsync(collection, sh.ToString(CultureInfo.InvariantCulture)),
            "cuentas" when TryParseIntKey(key, out int ic) => TryDeleteDocAsync(collection, ic.ToString(CultureInfo.InvariantCulture)),
            "permisos" => TryDeleteDocAsync(collection, SanitizeId(key.ToString()!)),
            _ => Task.CompletedTask,
        };
    }

    /// <summary>
    /// A boxed short is taken as is. Anything else is parsed from its text in invariant culture:
    /// "12" gives 12, while "70000" fails because it overflows a short, and then the result is
    /// false with value 0.
    /// </summary>
    private static bool TryParseShortKey(object key, out short value)
    {
        value = 0;
        if (key is short s)
        {
            value = s;
            return true;
        }

        return short.TryParse(key.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Same rule as the short parser but for int. A boxed int 5 is used directly; "5" parses to 5;
    /// non-numeric text returns false.
    /// </summary>
    private static bool TryParseIntKey(object key, out int value)
    {
        value = 0;
        if (key is int i)
        {
            value = i;
            return true;
        }

        return int.TryParse(key.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Splits at the first '|' only, so "3|A|B" yields Empres 3 and Codigo "A|B". The code part is
    /// trimmed before use.
    /// </summary>
    private static bool TryParseParametrosKey(object key, out short empres, out string codigo)
    {
        empres = 0;
        codigo = string.Empty;
        string s = key.ToString() ?? string.Empty;
        int idx = s.IndexOf('|', StringComparison.Ordinal);
        // Zero or a negative index means the separator is missing or comes first, as in "|ABC", so
        // there is no Empres part to parse.
        if (idx <= 0)
            return false;
        if (!short.TryParse(s[..idx], NumberStyles.Integer, CultureInfo.InvariantCulture, out empres))
            return false;
        codigo = s[(idx + 1)..].Trim();
        return !string.IsNullOrEmpty(codigo);
    }

    /// <summary>
    /// Deleting a document that does not exist counts as success. Any other failure is logged and
    /// swallowed, so callers can fire deletes without handling errors.
    /// </summary>
    private async Task TryDeleteDocAsync(string collection, string id)
    {
        try
        {
            await _client.DeleteDocument<CoreSearchHitDoc>(collection, id);
        }
        catch (TypesenseApiNotFoundException)
        {
            // sin documento
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Warning(ex, "[TypesenseCore] DeleteDocument id={Id}", id);
        }
    }

    /// <summary>
    /// Builds the collection name from the prefix, the normalized alias, the entity and its schema
    /// version. Example: alias "demo" with "usecase" gives "core_demo_usecase_v3". Unknown entity
    /// names give null, which every caller treats as "nothing to do".
    /// </summary>
    private string? CollectionForEntity(string aliasNorm, string entidad) =>
        entidad switch
        {
            "usecase" => $"{CollectionPrefix}{aliasNorm}_usecase_v{UsecaseSchemaVersion}",
            "comprobantes" => $"{CollectionPrefix}{aliasNorm}_comprobantes_v{SchemaVersion}",
            "parametros" => $"{CollectionPrefix}{aliasNorm}_parametros_v{SchemaVersion}",
            "grupos" => $"{CollectionPrefix}{aliasNorm}_grupos_v{SchemaVersion}",
            "usuarios" => $"{CollectionPrefix}{aliasNorm}_usuarios_v{SchemaVersion}",
            "vendedores" => $"{CollectionPrefix}{aliasNorm}_vendedores_v{SchemaVersion}",
            "cuentas" => $"{CollectionPrefix}{aliasNorm}_cuentas_v{SchemaVersion}",
            "permisos" => $"{CollectionPrefix}{aliasNorm}_permisos_v{SchemaVersion}",
            _ => null,
        };

    /// <summary>
    /// Pages through Typesense results for one term and appends distinct keys to the caller's list
    /// until it holds topK keys, a page comes back short or the requested count is used up. Each
    /// entity reads its key from a different document field, so each needs its own typed search.
    /// </summary>
    private async Task CollectSearchHitsAsync(
        string collection,
        string term,
        string? filterBy,
        int topK,
        List<string> keys,
        string entidad,
        CancellationToken ct)
    {
        int page = 1;
        int remaining = topK;
        while (remaining > 0)
        {
            // Splits the request into pages no larger than the Typesense maximum. Example: topK
            // 600 asks for 250, then 250, then 100.
            int perPage = Math.Min(remaining, SearchMaxPerPage);
            SearchParameters sp = BuildSearchParams(collection, term, perPage);
            sp.Page = page;
            sp.FilterBy = filterBy;

            switch (entidad)
            {
                case "usecase":
                    {
                        SearchResult<CoreUsecaseDoc> res = await _client.Search<CoreUsecaseDoc>(collection, sp, ct);
                        foreach (Hit<CoreUsecaseDoc> h in res.Hits ?? Array.Empty<Hit<CoreUsecaseDoc>>())
                        {
                            string? c = h.Document.Codigo;
                            // Keys are compared without regard to case, so a code that differs
                            // only in letter case is kept once. The check scans the list, so its
                            // cost grows with the number of keys.
                            if (!string.IsNullOrEmpty(c) && !keys.Contains(c, StringComparer.OrdinalIgnoreCase))
                                keys.Add(c);
                            if (keys.Count >= topK)
                                return;
                        }

                        // A page with fewer hits than requested means there are no more results,
                        // so no further page is fetched.
                        if ((res.Hits?.Count ?? 0) < perPage)
                            return;
                        break;
                    }
                case "comprobantes":
                    {
                        SearchResult<CoreComprobanteDoc> res = await _client.Search<CoreComprobanteDoc>(collection, sp, ct);
                        foreach (Hit<CoreComprobanteDoc> h in res.Hits ?? Array.Empty<Hit<CoreComprobanteDoc>>())
                        {
                            string? c = h.Document.Codigo;
                            if (!string.IsNullOrEmpty(c) && !keys.Contains(c, StringComparer.OrdinalIgnoreCase))
                                keys.Add(c);
                            if (keys.Count >= topK)
                                return;
                        }

                        if ((res.Hits?.Count ?? 0) < perPage)
                            return;
                        break;
                    }
                case "parametros":
                    {
                        SearchResult<CoreParametroDoc> res = await _client.Search<CoreParametroDoc>(collection, sp, ct);
                        foreach (Hit<CoreParametroDoc> h in res.Hits ?? Array.Empty<Hit<CoreParametroDoc>>())
                        {
                            string? c = h.Document.Codigo;
                            if (!string.IsNullOrEmpty(c) && !keys.Contains(c, StringComparer.OrdinalIgnoreCase))
                                keys.Add(c);
                            if (keys.Count >= topK)
                                return;
                        }

                        if ((res.Hits?.Count ?? 0) < perPage)
                            return;
                        break;
                    }
                case "grupos":
                    {
                        SearchResult<CoreGrupoDoc> res = await _client.Search<CoreGrupoDoc>(collection, sp, ct);
                        foreach (Hit<CoreGrupoDoc> h in res.Hits ?? Array.Empty<Hit<CoreGrupoDoc>>())
                        {
                            // Grupos, usuarios and vendedores return their number field as text,
                            // which is also their document id.
                            string? c = h.Document.Numero;
                            if (!string.IsNullOrEmpty(c) && !keys.Contains(c, StringComparer.OrdinalIgnoreCase))
                                keys.Add(c);
                            if (keys.Count >= topK)
                                return;
                        }

                        if ((res.Hits?.Count ?? 0) < perPage)
                            return;
                        break;
                    }
                case "usuarios":
                    {
                        SearchResult<CoreUsuarioDoc> res = await _client.Search<CoreUsuarioDoc>(collection, sp, ct);
                        foreach (Hit<CoreUsuarioDoc> h in res.Hits ?? Array.Empty<Hit<CoreUsuarioDoc>>())
                        {
                            string? c = h.Document.Numero;
                            if (!string.IsNullOrEmpty(c) && !keys.Contains(c, StringComparer.OrdinalIgnoreCase))
                                keys.Add(c);
                            if (keys.Count >= topK)
                                return;
                        }

                        if ((res.Hits?.Count ?? 0) < perPage)
                            return;
                        break;
                    }
                case "vendedores":
                    {
                        SearchResult<CoreVendedorDoc> res = await _client.Search<CoreVendedorDoc>(collection, sp, ct);
                        foreach (Hit<CoreVendedorDoc> h in res.Hits ?? Array.Empty<Hit<CoreVendedorDoc>>())
                        {
                            string? c = h.Document.Numero;
                            if (!string.IsNullOrEmpty(c) && !keys.Contains(c, StringComparer.OrdinalIgnoreCase))
                                keys.Add(c);
                            if (keys.Count >= topK)
                                return;
                        }

                        if ((res.Hits?.Count ?? 0) < perPage)
                            return;
                        break;
                    }
                case "cuentas":
                    {
                        SearchResult<CoreCuentaDoc> res = await _client.Search<CoreCuentaDoc>(collection, sp, ct);
                        foreach (Hit<CoreCuentaDoc> h in res.Hits ?? Array.Empty<Hit<CoreCuentaDoc>>())
                        {
                            // Cuentas return Numint as text, which is also the document id used by
                            // the id filter in the intersection step.
                            string? c = h.Document.Numint;
                            if (!string.IsNullOrEmpty(c) && !keys.Contains(c, StringComparer.OrdinalIgnoreCase))
                                keys.Add(c);
                            if (keys.Count >= topK)
                                return;
                        }

                        if ((res.Hits?.Count ?? 0) < perPage)
                            return;
                        break;
                    }
                case "permisos":
                    {
                        SearchResult<CorePermisoDoc> res = await _client.Search<CorePermisoDoc>(collection, sp, ct);
                        foreach (Hit<CorePermisoDoc> h in res.Hits ?? Array.Empty<Hit<CorePermisoDoc>>())
                        {
                            string? c = h.Document.Codigo;
                            if (!string.IsNullOrEmpty(c) && !keys.Contains(c, StringComparer.OrdinalIgnoreCase))
                                keys.Add(c);
                            if (keys.Count >= topK)
                                return;
                        }

                        if ((res.Hits?.Count ?? 0) < perPage)
                            return;
                        break;
                    }
                default:
                    // Entities without a case here end the search without adding keys.
                    return;
            }

            // Moves to the next page and reduces the outstanding count by the page size that was
            // just requested.
            remaining -= perPage;
            page++;
        }
    }

    /// <summary>Solo <c>found</c>/hits; <paramref name="sp"/> usa perPage 1.</summary>
    private async Task<int> SearchFoundCountAsync(string collection, string entidad, SearchParameters sp, CancellationToken ct)
    {
        // Overwrites the caller's page settings so that only the total match count is fetched.
        // Unknown entities count as zero matches, which places such terms first in the ordering.
        sp.PerPage = 1;
        sp.Page = 1;
        return entidad switch
        {
            "usecase" => (await _client.Search<CoreUsecaseDoc>(collection, sp, ct)).Found,
            "comprobantes" => (await _client.Search<CoreComprobanteDoc>(collection, sp, ct)).Found,
            "parametros" => (await _client.Search<CoreParametroDoc>(collection, sp, ct)).Found,
            "grupos" => (await _client.Search<CoreGrupoDoc>(collection, sp, ct)).Found,
            "usuarios" => (await _client.Search<CoreUsuarioDoc>(collection, sp, ct)).Found,
            "vendedores" => (await _client.Search<CoreVendedorDoc>(collection, sp, ct)).Found,
            "cuentas" => (await _client.Search<CoreCuentaDoc>(collection, sp, ct)).Found,
            "permisos" => (await _client.Search<CorePermisoDoc>(collection, sp, ct)).Found,
            _ => 0,
        };
    }

    /// <summary>
    /// Builds a Typesense filter that matches any of the listed document ids, for example
    /// "id:[A_B,C]". Code-based entities are passed through SanitizeId, so the filter uses the same
    /// ids as the mapper. Parametros and an empty batch yield null.
    /// </summary>
    private static string? BuildIdFilterForEntity(string ent, IReadOnlyList<string> batch)
    {
        if (batch.Count == 0)
            return null;

        return ent switch
        {
            "usecase" or "comprobantes" or "permisos" => "id:[" + string.Join(",", batch.Select(SanitizeId)) + "]",
            "cuentas" or "usuarios" or "grupos" or "vendedores" => "id:[" + string.Join(",", batch) + "]",
            _ => null,
        };
    }

    /// <summary>
    /// The field list, weights and infix settings come from the collection's profile. Typos are
    /// allowed up to two: one typo for tokens of at least 3 characters and two for tokens of at
    /// least 5, and none for tokens made of digits or letters mixed with digits, so codes and
    /// numbers need exact matches.
    /// </summary>
    private SearchParameters BuildSearchParams(string collection, string term, int perPage)
    {
        (string qf, string? qw, string? infix) = QueryProfileFor(collection);
        return new SearchParameters(term, qf)
        {
            QueryByWeights = qw,
            Infix = infix,
            PerPage = perPage,
            Page = 1,
            NumberOfTypos = "2",
            EnableTyposForNumericalTokens = false,
            EnableTyposForAlphaNumericalTokens = false,
            MinLen1Typo = 3,
            MinLen2Typo = 5
        };
    }

    /// <summary>Campos de <c>query_by</c>, pesos e infix por colección.</summary>
    private static (string QueryBy, string? Weights, string? Infix) QueryProfileFor(string collection)
    {
        // The three comma lists line up field by field: the first field gets the first weight and
        // the first infix mode. The collection is recognized by substring and the checks run in
        // order, so the first match wins. Fields set to "always" are the ones built with a final
        // true argument in the matching Build*Schema method, so the two must change together.
        if (collection.Contains("_usecase_", StringComparison.OrdinalIgnoreCase))
            return (
                "label,codigo,descri,rama,nodo,formul,parame,parame_keys",
                "20,10,6,5,4,3,2,2",
                "off,always,off,always,always,always,off,off");
        if (collection.Contains("_comprobantes_", StringComparison.OrdinalIgnoreCase))
            return ("codigo,descri,titulo,label,compor_keys", "10,6,4,5,3", "always,off,off,off,off");
        if (collection.Contains("_parametros_", StringComparison.OrdinalIgnoreCase))
            return ("codigo,descri,texto1,texto2,memo1,memo2", "10,7,3,3,2,2", "always,off,off,off,off,off");
        if (collection.Contains("_grupos_", StringComparison.OrdinalIgnoreCase))
            return ("numero,nombre", "8,6", "always,off");
        if (collection.Contains("_usuarios_", StringComparison.OrdinalIgnoreCase))
            return ("numero,login,nombre", "6,10,7", "always,always,off");
        if (collection.Contains("_vendedores_", StringComparison.OrdinalIgnoreCase))
            return ("numero,nombre", "6,8", "always,off");
        if (collection.Contains("_cuentas_", StringComparison.OrdinalIgnoreCase))
            return ("numint,nombre,denomi,cuit,mail,telefo,movil", "8,7,5,6,4,3,3", "always,off,off,always,off,off,off");
        if (collection.Contains("_permisos_", StringComparison.OrdinalIgnoreCase))
            return ("codigo,label,descri", "10,8,6", "always,off,off");
        // Only reached by a name that contains none of the eight entity markers. Every name
        // produced by CollectionForEntity contains one of them.
        return ("codigo,descri", "5,3", "off,off");
    }

    /// <summary>Primer campo del perfil de <c>query_by</c>, para búsquedas comodín.</summary>
    private static string WildcardQueryBy(string collectionName)
    {
        // Takes the first field of the collection's profile, for example "label" for usecase and
        // "numint" for cuentas, and falls back to "codigo" if that field is blank.
        string first = QueryProfileFor(collectionName).QueryBy.Split(',')[0].Trim();
        return string.IsNullOrEmpty(first) ? "codigo" : first;
    }

    /// <summary>
    /// Loads every usecase row into the usecase collection. The collection is ensured first, so a
    /// collection that was just recreated because of a schema change is empty, is not skipped, and
    /// gets reloaded in the same call.
    /// </summary>
    private async Task EnsureUsecaseAsync(string alias, CancellationToken ct, bool force)
    {
        string name = CollectionForEntity(alias, "usecase")!;
        Schema schema = BuildUsecaseSchema(name);
        await EnsureCollectionAsync(name, schema, ct);
        bool skipLoad = await ShouldSkipReindexAsync(name, force, ct);
        if (skipLoad)
            return;

        using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        List<UsecaseModel> rows = await db.Usecase.AsNoTracking().ToListAsync(ct);
        await ImportBatchesAsync(name, rows.Select(ToUsecaseDoc).ToList(), ct);
        // Only a forced run removes documents whose ids no longer match any row. A non-forced load
        // only adds or overwrites documents, and it does not run at all once the collection holds
        // documents.
        if (force)
            await EliminarHuerfanosAsync(name, rows.Select(u => SanitizeId(u.Codigo)).ToHashSet(StringComparer.Ordinal), ct);
    }

    private async Task EnsureComprobantesAsync(string alias, CancellationToken ct, bool force)
    {
        string name = CollectionForEntity(alias, "comprobantes")!;
        Schema schema = BuildComprobantesSchema(name);
        await EnsureCollectionAsync(name, schema, ct);
        bool skipLoad = await ShouldSkipReindexAsync(name, force, ct);
        if (skipLoad)
            return;

        using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        List<ComprobantesModel> rows = await db.Comprobantes.AsNoTracking().ToListAsync(ct);
        await ImportBatchesAsync(name, rows.Select(ToComprobanteDoc).ToList(), ct);
        if (force)
            await EliminarHuerfanosAsync(name, rows.Select(c => SanitizeId(c.Codigo)).ToHashSet(StringComparer.Ordinal), ct);
    }

    private async Task EnsureParametrosAsync(string alias, CancellationToken ct, bool force)
    {
        string name = CollectionForEntity(alias, "parametros")!;
        Schema schema = BuildParametrosSchema(name);
        await EnsureCollectionAsync(name, schema, ct);
        bool skipLoad = await ShouldSkipReindexAsync(name, force, ct);
        if (skipLoad)
            return;

        using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        // Only the parameters of the lowest-numbered Empresas row are indexed. With no Empresas
        // rows the load is skipped with a warning and the collection stays as it is.
        short? emp = await ResolveDefaultEmpresAsync(db, ct);
        if (!emp.HasValue)
        {
            Comunes.MyLogger.logger.Warning(
                "[TypesenseCore] alias={Alias}: sin EMPRES, se omite indexación de PARAMETROS",
                alias);
            return;
        }

        // The query projects into a helper class, and each memo is cut to 8000 characters by a
        // Substring expression placed inside the query. ToParametroDoc later cuts the memos again,
        // to 4000 characters.
        List<ParametroIndexLoad> loads = await db.Parametros.AsNoTracking()
            .Where(p => p.Empres == emp.Value)
            .Select(p => new ParametroIndexLoad
            {
                Empres = p.Empres,
                Codigo = p.Codigo,
                Descri = p.Descri,
                Texto1 = p.Texto1,
                Texto2 = p.Texto2,
                Memo1 = p.Memo1 == null ? null : p.Memo1.Substring(0, 8000),
                Memo2 = p.Memo2 == null ? null : p.Memo2.Substring(0, 8000),
            })
            .ToListAsync(ct);
        // EF no permite projectar a una clase mapeada sin clave primaria; proyectar a DTO y materializar.
        List<ParametrosModel> rows = loads.Select(l => new ParametrosModel
        {
            Empres = l.Empres,
            Codigo = l.Codigo,
            Descri = l.Descri,
            Texto1 = l.Texto1,
            Texto2 = l.Texto2,
            Memo1 = l.Memo1,
            Memo2 = l.Memo2,
        }).ToList();
        // Documents are keyed by Empres and Codigo through ParametroDocId, and the orphan check
        // below builds the same ids.
        await ImportBatchesAsync(name, rows.Select(ToParametroDoc).ToList(), ct);
        if (force)
            await EliminarHuerfanosAsync(name, rows.Select(p => ParametroDocId(p.Empres, p.Codigo)).ToHashSet(StringComparer.Ordinal), ct);
    }

    private async Task EnsureGruposAsync(string alias, CancellationToken ct, bool force)
    {
        string name = CollectionForEntity(alias, "grupos")!;
        Schema schema = BuildGruposSchema(name);
        await EnsureCollectionAsync(name, schema, ct);
        bool skipLoad = await ShouldSkipReindexAsync(name, force, ct);
        if (skipLoad)
            return;

        using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        List<GruposModel> rows = await db.Grupos.AsNoTracking().ToListAsync(ct);
        await ImportBatchesAsync(name, rows.Select(ToGrupoDoc).ToList(), ct);
        if (force)
            await EliminarHuerfanosAsync(name, rows.Select(g => g.Numero.ToString(CultureInfo.InvariantCulture)).ToHashSet(StringComparer.Ordinal), ct);
    }

    private async Task EnsureUsuariosAsync(string alias, CancellationToken ct, bool force)
    {
        string name = CollectionForEntity(alias, "usuarios")!;
        Schema schema = BuildUsuariosSchema(name);
        await EnsureCollectionAsync(name, schema, ct);
        bool skipLoad = await ShouldSkipReindexAsync(name, force, ct);
        if (skipLoad)
            return;

        using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        List<UsuariosModel> rows = await db.Usuarios.AsNoTracking().ToListAsync(ct);
        await ImportBatchesAsync(name, rows.Select(ToUsuarioDoc).ToList(), ct);
        if (force)
            await EliminarHuerfanosAsync(name, rows.Select(u => u.Numero.ToString(CultureInfo.InvariantCulture)).ToHashSet(StringComparer.Ordinal), ct);
    }

    private async Task EnsureVendedoresAsync(string alias, CancellationToken ct, bool force)
    {
        string name = CollectionForEntity(alias, "vendedores")!;
        Schema schema = BuildVendedoresSchema(name);
        await EnsureCollectionAsync(name, schema, ct);
        bool skipLoad = await ShouldSkipReindexAsync(name, force, ct);
        if (skipLoad)
            return;

        using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        List<VendedoresModel> rows = await db.Vendedores.AsNoTracking().ToListAsync(ct);
        await ImportBatchesAsync(name, rows.Select(ToVendedorDoc).ToList(), ct);
        if (force)
            await EliminarHuerfanosAsync(name, rows.Select(v => v.Numero.ToString(CultureInfo.InvariantCulture)).ToHashSet(StringComparer.Ordinal), ct);
    }

    private async Task EnsureCuentasAsync(string alias, CancellationToken ct, bool force)
    {
        string name = CollectionForEntity(alias, "cuentas")!;
        Schema schema = BuildCuentasSchema(name);
        await EnsureCollectionAsync(name, schema, ct);
        bool skipLoad = await ShouldSkipReindexAsync(name, force, ct);
        if (skipLoad)
            return;

        using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        List<CuentasModel> rows = await db.Cuentas.AsNoTracking().ToListAsync(ct);
        await ImportBatchesAsync(name, rows.Select(ToCuentaDoc).ToList(), ct);
        if (force)
            await EliminarHuerfanosAsync(name, rows.Select(c => c.Numint.ToString(CultureInfo.InvariantCulture)).ToHashSet(StringComparer.Ordinal), ct);
    }

    private async Task EnsurePermisosAsync(string alias, CancellationToken ct, bool force)
    {
        string name = CollectionForEntity(alias, "permisos")!;
        Schema schema = BuildPermisosSchema(name);
        await EnsureCollectionAsync(name, schema, ct);
        bool skipLoad = await ShouldSkipReindexAsync(name, force, ct);
        if (skipLoad)
            return;

        using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        // Excludes tree nodes (a null Esnodo counts as not a node), null codes, and codes starting
        // with "#". UpsertAsync applies the same rule when it deletes permisos documents.
        List<UsecaseModel> rows = await db.Usecase.AsNoTracking()
            .Where(u => (u.Esnodo ?? false) == false && u.Codigo != null && !u.Codigo.StartsWith("#"))
            .ToListAsync(ct);
        await ImportBatchesAsync(name, rows.Select(ToPermisoDoc).ToList(), ct);
        if (force)
            await EliminarHuerfanosAsync(name, rows.Select(u => SanitizeId(u.Codigo)).ToHashSet(StringComparer.Ordinal), ct);
    }

    /// <summary>Si no es forzado, omite la importación cuando la colección ya tiene documentos (<c>num_documents</c> > 0).</summary>
    private async Task<bool> ShouldSkipReindexAsync(string collectionName, bool force, CancellationToken ct)
    {
        // A forced run always reloads. If listing the collections fails, the method answers "do
        // not skip", so a full load is attempted.
        if (force)
            return false;
        try
        {
            List<CollectionResponse> list = await _client.RetrieveCollections(ct);
            CollectionResponse? existing = list?.FirstOrDefault(c =>
                string.Equals(c.Name, collectionName, StringComparison.OrdinalIgnoreCase));
            return existing != null && existing.NumberOfDocuments > 0;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Warning(ex, "[TypesenseCore] ShouldSkipReindex: listar colecciones falló para {Name}", collectionName);
            return false;
        }
    }

    /// <summary>
    /// Creates the collection when no collection of that name is listed. When one exists but its
    /// fields differ from the schema in name, type or infix, it is dropped and recreated empty. A
    /// listing failure is logged and then handled as if the collection were absent.
    /// </summary>
    private async Task EnsureCollectionAsync(string collectionName, Schema schema, CancellationToken ct)
    {
        CollectionResponse? listed = null;
        try
        {
            List<CollectionResponse> list = await _client.RetrieveCollections(ct);
            listed = list?.FirstOrDefault(c =>
                string.Equals(c.Name, collectionName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Warning(ex, "[TypesenseCore] No se pudo listar colecciones al asegurar {Name}", collectionName);
        }

        // Names are compared without regard to case, matching how ShouldSkipReindexAsync finds the
        // collection.
        if (listed != null)
        {
            CollectionResponse existing;
            try
            {
                existing = await _client.RetrieveCollection(collectionName);
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Warning(ex, "[TypesenseCore] RetrieveCollection falló para {Name} pese a estar listada", collectionName);
                return;
            }

            // Only name, type and infix are compared, so changing any other field option in a
            // Build*Schema method does not recreate an existing collection.
            if (!SchemaFieldsMatch(existing, schema))
            {
                Comunes.MyLogger.logger.Warning("[TypesenseCore] Recreando colección {Name} por cambio de schema", collectionName);
                try
                {
                    // Another process may delete the collection first, so a "not found" answer is
                    // accepted and creation goes ahead.
                    await _client.DeleteCollection(collectionName, true);
                }
                catch (TypesenseApiNotFoundException)
                {
                    // carrera
                }

                try
                {
                    // A conflict means the collection was created concurrently. It is logged, and
                    // the existing collection is kept.
                    await _client.CreateCollection(schema);
                }
                catch (TypesenseApiConflictException)
                {
                    Comunes.MyLogger.logger.Warning("[TypesenseCore] Colección {Name} ya existía tras recrear por schema", collectionName);
                }
            }

            return;
        }

        // Also reached when listing failed. If the collection does exist, creation raises a
        // conflict, which is logged as a warning rather than thrown.
        try
        {
            await _client.CreateCollection(schema);
        }
        catch (TypesenseApiConflictException)
        {
            Comunes.MyLogger.logger.Warning("[TypesenseCore] Colección {Name} ya existía (create)", collectionName);
        }
    }

    /// <summary>
    /// Sorts both field lists by name, then requires the same count and, at each position, the same
    /// name (ignoring case), the same type and the same infix flag, with a missing infix treated as
    /// false. A null field list on either side counts as a mismatch, which triggers recreation.
    /// </summary>
    private static bool SchemaFieldsMatch(CollectionResponse existing, Schema expected)
    {
        if (existing.Fields == null || expected.Fields == null)
            return false;

        List<Field> a = existing.Fields.OrderBy(f => f.Name).ToList();
        List<Field> b = expected.Fields.OrderBy(f => f.Name).ToList();
        if (a.Count != b.Count)
            return false;

        for (int i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i].Name, b[i].Name, StringComparison.OrdinalIgnoreCase))
                return false;
            if (a[i].Type != b[i].Type)
                return false;
            if ((a[i].Infix ?? false) != (b[i].Infix ?? false))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Upserts documents in chunks of ImportBatchSize. Cancellation is checked before each chunk. A
    /// rejected document is logged (only the first error of each chunk) and never stops the load.
    /// </summary>
    private async Task ImportBatchesAsync<T>(string collectionName, List<T> docs, CancellationToken ct)
        where T : class
    {
        if (docs.Count == 0)
            return;
        for (int i = 0; i < docs.Count; i += ImportBatchSize)
        {
            ct.ThrowIfCancellationRequested();
            List<T> chunk = docs.Skip(i).Take(ImportBatchSize).ToList();
            List<ImportResponse> responses = await _client.ImportDocuments(collectionName, chunk, ImportBatchSize, ImportType.Upsert);
            // Each response stands for one document. Only failures are kept, and only the first
            // failure's error text is logged.
            List<ImportResponse> bad = responses.Where(r => !r.Success).ToList();
            if (bad.Count > 0)
            {
                Serilog.Log.Warning("[TypesenseCore] Import errores en {Col}: {Err}", collectionName, bad[0].Error);
            }
        }
    }

    /// <summary>
    /// Upserts one document in a single import call. A rejected document is logged rather than
    /// thrown, while cancellation is checked before the call.
    /// </summary>
    private async Task ImportSingleAsync<T>(string collectionName, T doc, CancellationToken ct)
        where T : class
    {
        ct.ThrowIfCancellationRequested();
        List<ImportResponse> responses = await _client.ImportDocuments(collectionName, new List<T> { doc }, 1, ImportType.Upsert);
        ImportResponse? bad = responses.FirstOrDefault(r => !r.Success);
        if (bad != null)
        {
            Serilog.Log.Warning("[TypesenseCore] ImportSingle error en {Col}: {Err}", collectionName, bad.Error);
        }
    }

    /// <summary>
    /// Reads every document id in the collection through paged wildcard searches, then deletes each
    /// id that is missing from idsActuales. The ids in idsActuales must be built the same way the
    /// mapper builds document ids, with exact case, or current documents would be deleted.
    /// </summary>
    private async Task EliminarHuerfanosAsync(
        string collectionName,
        HashSet<string> idsActuales,
        CancellationToken ct)
    {
        List<string> idsTs = new List<string>();
        int page = 1;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            SearchParameters sp = new SearchParameters("*", WildcardQueryBy(collectionName))
            {
                PerPage = SearchMaxPerPage,
                Page = page,
            };
            try
            {
                SearchResult<CoreSearchHitDoc> res = await _client.Search<CoreSearchHitDoc>(collectionName, sp);
                if (res.Hits == null || res.Hits.Count == 0)
                    break;
                foreach (Hit<CoreSearchHitDoc> h in res.Hits)
                {
                    if (!string.IsNullOrEmpty(h.Document.Id))
                        idsTs.Add(h.Document.Id);
                }

                // A page with fewer than the maximum number of hits is the last one.
                if (res.Hits.Count < SearchMaxPerPage)
                    break;
                page++;
            }
            catch
            {
                // A failed page stops the scan. Orphans among the ids already collected are still
                // deleted, while any later pages are not examined.
                break;
            }
        }

        // Deletes run one at a time, and each failure is logged by TryDeleteDocAsync instead of
        // ending the loop.
        foreach (string idTs in idsTs.Where(id => !idsActuales.Contains(id)))
        {
            await TryDeleteDocAsync(collectionName, idTs);
        }
    }

    /// <summary>
    /// Returns the smallest Empresas Numero. The cast to a nullable short makes an empty table
    /// yield null instead of 0.
    /// </summary>
    private static async Task<short?> ResolveDefaultEmpresAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        return await db.Empresas.AsNoTracking().OrderBy(e => e.Numero).Select(e => (short?)e.Numero).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Builds the usecase document. Parame is truncated to 4000 characters, and its parsed keys are
    /// indexed as a separate space-joined field. Nullable flags become 0 or 1, and Interno is 1
    /// when the code starts with "#".
    /// </summary>
    private static CoreUsecaseDoc ToUsecaseDoc(UsecaseModel u)
    {
        ParsedParame pp = ParameParser.Parse(u.Parame);
        // Use-case keys come first, then component keys, with blank keys dropped. Example: ["a",
        // "", "b"] and ["c"] give "a b c".
        string parameKeys = string.Join(
            ' ',
            pp.UseCaseOrder.Concat(pp.ComponentOrder).Where(k => !string.IsNullOrWhiteSpace(k)));
        return new CoreUsecaseDoc
        {
            Id = SanitizeId(u.Codigo),
            Codigo = u.Codigo,
            Descri = u.Descri,
            Label = u.Label,
            Formul = u.Formul,
            Rama = u.Rama,
            Nodo = u.Nodo,
            Parame = TruncateForIndex(u.Parame, 4000),
            ParameKeys = parameKeys,
            Bloque = BoolToInt(u.Bloque),
            Oculta = BoolToInt(u.Oculta),
            Esnodo = BoolToInt(u.Esnodo),
            Interno = u.Codigo.StartsWith("#", StringComparison.Ordinal) ? 1 : 0
        };
    }

    /// <summary>
    /// Only the Compor keys whose parsed value is not blank are indexed, joined by spaces in the
    /// dictionary's enumeration order. The Compor value itself is not stored in the document.
    /// </summary>
    private static CoreComprobanteDoc ToComprobanteDoc(ComprobantesModel c)
    {
        Dictionary<string, string> comporParsed = ComporFieldHelper.Parse(c.Compor);
        string comporKeys = string.Join(
            ' ',
            comporParsed.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).Select(kv => kv.Key));
        return new CoreComprobanteDoc
        {
            Id = SanitizeId(c.Codigo),
            Codigo = c.Codigo,
            Descri = c.Descri,
            Titulo = c.Titulo,
            Label = c.Label,
            ComporKeys = comporKeys,
            Tipo = c.Tipo
        };
    }

    /// <summary>PK compuesta en TS (Empres int32 + Codigo string).</summary>
    private static string ParametroDocId(short empres, string codigo) => $"{empres}_{SanitizeId(codigo)}";

    /// <summary>
    /// Builds the parameter document under the composite id, with each memo cut to 4000 characters.
    /// Empres is widened from short to int to match the Int32 schema field.
    /// </summary>
    private static CoreParametroDoc ToParametroDoc(ParametrosModel p) =>
        new CoreParametroDoc
        {
            Id = ParametroDocId(p.Empres, p.Codigo),
            Codigo = p.Codigo,
            Descri = p.Descri,
            Texto1 = p.Texto1,
            Texto2 = p.Texto2,
            Memo1 = TruncateForIndex(p.Memo1, 4000),
            Memo2 = TruncateForIndex(p.Memo2, 4000),
            Empres = p.Empres,
        };

    /// <summary>
    /// Null stays null, and text no longer than max is returned unchanged. A 5000-character memo
    /// with max 4000 keeps its first 4000 characters.
    /// </summary>
    private static string? TruncateForIndex(string? s, int max) => s == null ? null : (s.Length <= max ? s : s[..max]);

    /// <summary>
    /// The group number serves both as the document id and as the searchable numero text, so a
    /// search hit yields the key directly.
    /// </summary>
    private static CoreGrupoDoc ToGrupoDoc(GruposModel g) =>
        new CoreGrupoDoc
        {
            Id = g.Numero.ToString(CultureInfo.InvariantCulture),
            Numero = g.Numero.ToString(CultureInfo.InvariantCulture),
            Nombre = g.Nombre
        };

    /// <summary>
    /// Habili maps to 1 for true and also for null, so only an explicit false indexes a user as 0.
    /// </summary>
    private static CoreUsuarioDoc ToUsuarioDoc(UsuariosModel u) =>
        new CoreUsuarioDoc
        {
            Id = u.Numero.ToString(CultureInfo.InvariantCulture),
            Numero = u.Numero.ToString(CultureInfo.InvariantCulture),
            Login = u.Login,
            Nombre = u.Nombre,
            Habili = u.Habili != false ? 1 : 0,
        };

    /// <summary>
    /// Deshab maps to 1 only for an explicit true, so null counts as not disabled.
    /// </summary>
    private static CoreVendedorDoc ToVendedorDoc(VendedoresModel v) =>
        new CoreVendedorDoc
        {
            Id = v.Numero.ToString(CultureInfo.InvariantCulture),
            Numero = v.Numero.ToString(CultureInfo.InvariantCulture),
            Nombre = v.Nombre,
            Deshab = v.Deshab == true ? 1 : 0,
        };

    /// <summary>
    /// Numint doubles as document id and searchable text. The other contact fields are copied as
    /// they are and may be null.
    /// </summary>
    private static CoreCuentaDoc ToCuentaDoc(CuentasModel c) =>
        new CoreCuentaDoc
        {
            Id = c.Numint.ToString(CultureInfo.InvariantCulture),
            Numint = c.Numint.ToString(CultureInfo.InvariantCulture),
            Nombre = c.Nombre,
            Denomi = c.Denomi,
            Cuit = c.Cuit,
            Mail = c.Mail,
            Telefo = c.Telefo,
            Movil = c.Movil,
            Tipo = c.Tipo,
        };

    /// <summary>
    /// Reuses usecase rows with only code, label, description and the block flag. Eligibility is
    /// decided by the callers, not here.
    /// </summary>
    private static CorePermisoDoc ToPermisoDoc(UsecaseModel u) =>
        new CorePermisoDoc
        {
            Id = SanitizeId(u.Codigo),
            Codigo = u.Codigo,
            Label = u.Label,
            Descri = u.Descri,
            Bloque = BoolToInt(u.Bloque),
        };

    /// <summary>
    /// Null and false both give 0, and only true gives 1, so Int32 schema fields always receive a
    /// value.
    /// </summary>
    private static int BoolToInt(bool? b) => (b ?? false) ? 1 : 0;

    /// <summary>
    /// Field names must match the JSON names on CoreUsecaseDoc and the usecase query profile.
    /// Fields ending with a true argument are the ones the profile searches with infix "always"
    /// (codigo, formul, rama, nodo).
    /// </summary>
    private static Schema BuildUsecaseSchema(string name)
    {
        return new Schema(name, new List<Field>
        {
            new Field("codigo", FieldType.String, false, false, true, false, true),
            new Field("formul", FieldType.String, false, true, true, false, true),
            new Field("label", FieldType.String, false, true, true, false, false),
            new Field("parame", FieldType.String, false, true, true, false, false),
            new Field("parame_keys", FieldType.String, false, true, true, false, false),
            new Field("rama", FieldType.String, false, true, true, false, true),
            new Field("nodo", FieldType.String, false, true, true, false, true),
            new Field("descri", FieldType.String, false, true, true, false, false),
            new Field("bloque", FieldType.Int32, true, true),
            new Field("oculta", FieldType.Int32, true, true),
            new Field("esnodo", FieldType.Int32, true, true),
            new Field("interno", FieldType.Int32, true, true),
        });
    }

    /// <summary>
    /// Codigo is the only infix field, which matches the comprobantes profile. Tipo is stored as
    /// Int32.
    /// </summary>
    private static Schema BuildComprobantesSchema(string name)
    {
        return new Schema(name, new List<Field>
        {
            new Field("codigo", FieldType.String, false, false, true, false, true),
            new Field("descri", FieldType.String, false, true, true, false, false),
            new Field("titulo", FieldType.String, false, true, true, false, false),
            new Field("label", FieldType.String, false, true, true, false, false),
            new Field("compor_keys", FieldType.String, false, true, true, false, false),
            new Field("tipo", FieldType.Int32, true, true),
        });
    }

    /// <summary>
    /// Codigo is the only infix field here, while Empres is stored as an Int32 alongside the text
    /// fields.
    /// </summary>
    private static Schema BuildParametrosSchema(string name)
    {
        return new Schema(name, new List<Field>
        {
            new Field("codigo", FieldType.String, false, false, true, false, true),
            new Field("descri", FieldType.String, false, true, true, false, false),
            new Field("texto1", FieldType.String, false, true, true, false, false),
            new Field("texto2", FieldType.String, false, true, true, false, false),
            new Field("memo1", FieldType.String, false, true, true, false, false),
            new Field("memo2", FieldType.String, false, true, true, false, false),
            new Field("empres", FieldType.Int32, true, false),
        });
    }

    /// <summary>
    /// Numero is text, not a number, so it can be searched by infix and used as an id in filters.
    /// </summary>
    private static Schema BuildGruposSchema(string name)
    {
        return new Schema(name, new List<Field>
        {
            new Field("numero", FieldType.String, false, false, true, false, true),
            new Field("nombre", FieldType.String, false, true, true, false, false),
        });
    }

    /// <summary>
    /// Numero and login are the infix fields, which matches the "always,always,off" profile for
    /// usuarios.
    /// </summary>
    private static Schema BuildUsuariosSchema(string name)
    {
        return new Schema(name, new List<Field>
        {
            new Field("numero", FieldType.String, false, false, true, false, true),
            new Field("login", FieldType.String, false, false, true, false, true),
            new Field("nombre", FieldType.String, false, true, true, false, false),
            new Field("habili", FieldType.Int32, true, true),
        });
    }

    /// <summary>
    /// Only numero is infix. Deshab is stored as Int32 with values 0 or 1.
    /// </summary>
    private static Schema BuildVendedoresSchema(string name)
    {
        return new Schema(name, new List<Field>
        {
            new Field("numero", FieldType.String, false, false, true, false, true),
            new Field("nombre", FieldType.String, false, false, true, false, false),
            new Field("deshab", FieldType.Int32, true, true),
        });
    }

    /// <summary>
    /// Numint and cuit are the infix fields, in line with the cuentas profile. Mail and phone
    /// fields are searchable with ordinary matching only.
    /// </summary>
    private static Schema BuildCuentasSchema(string name)
    {
        return new Schema(name, new List<Field>
        {
            new Field("numint", FieldType.String, false, false, true, false, true),
            new Field("nombre", FieldType.String, false, false, true, false, false),
            new Field("denomi", FieldType.String, false, true, true, false, false),
            new Field("cuit", FieldType.String, false, true, true, false, true),
            new Field("mail", FieldType.String, false, true, true, false, false),
            new Field("telefo", FieldType.String, false, true, true, false, false),
            new Field("movil", FieldType.String, false, true, true, false, false),
            new Field("tipo", FieldType.Int32, true, false),
        });
    }

    /// <summary>
    /// Codigo is the only infix field, and Bloque is stored as Int32.
    /// </summary>
    private static Schema BuildPermisosSchema(string name)
    {
        return new Schema(name, new List<Field>
        {
            new Field("codigo", FieldType.String, false, false, true, false, true),
            new Field("label", FieldType.String, false, true, true, false, false),
            new Field("descri", FieldType.String, false, true, true, false, false),
            new Field("bloque", FieldType.Int32, true, true),
        });
    }

    /// <summary>Orden explícito para asignar filas EF (proyectar directo a parámetros falla en EF Core actual).</summary>
    private sealed class ParametroIndexLoad
    {
        public short Empres { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Descri { get; set; } = string.Empty;
        public string? Texto1 { get; set; }
        public string? Texto2 { get; set; }
        /// <summary>
        /// Receives a memo already limited to 8000 characters by the database query.
        /// </summary>
        public string? Memo1 { get; set; }
        public string? Memo2 { get; set; }
    }

    /// <summary>
    /// Reads only the document id, so the same class serves deletes and the orphan scan in every
    /// collection, whatever the other fields are.
    /// </summary>
    private sealed class CoreSearchHitDoc
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;
    }

    /// <summary>
    /// JSON names are the field names Typesense stores and must equal the names in
    /// BuildUsecaseSchema. Id holds the sanitized code, while Codigo keeps the original text
    /// returned to callers.
    /// </summary>
    private sealed class CoreUsecaseDoc
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("codigo")]
        public string Codigo { get; set; } = string.Empty;

        [JsonPropertyName("descri")]
        public string? Descri { get; set; }

        [JsonPropertyName("label")]
        public string? Label { get; set; }

        [JsonPropertyName("formul")]
        public string? Formul { get; set; }

        [JsonPropertyName("rama")]
        public string? Rama { get; set; }

        [JsonPropertyName("nodo")]
        public string? Nodo { get; set; }

        [JsonPropertyName("parame")]
        public string? Parame { get; set; }

        [JsonPropertyName("parame_keys")]
        public string? ParameKeys { get; set; }

        /// <summary>
        /// The four flags are stored as 0 or 1 integers produced by BoolToInt, matching the Int32
        /// schema fields.
        /// </summary>
        [JsonPropertyName("bloque")]
        public int Bloque { get; set; }

        [JsonPropertyName("oculta")]
        public int Oculta { get; set; }

        [JsonPropertyName("esnodo")]
        public int Esnodo { get; set; }

        [JsonPropertyName("interno")]
        public int Interno { get; set; }
    }

    /// <summary>
    /// Document for one comprobante. ComporKeys holds only the space-joined keys with non-blank
    /// values, not the Compor text.
    /// </summary>
    private sealed class CoreComprobanteDoc
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("codigo")]
        public string Codigo { get; set; } = string.Empty;

        [JsonPropertyName("descri")]
        public string? Descri { get; set; }

        [JsonPropertyName("titulo")]
        public string? Titulo { get; set; }

        [JsonPropertyName("label")]
        public string? Label { get; set; }

        [JsonPropertyName("compor_keys")]
        public string? ComporKeys { get; set; }

        [JsonPropertyName("tipo")]
        public int Tipo { get; set; }
    }

    /// <summary>
    /// Document for one parameter under the composite id. Codigo is returned as the search key, not
    /// the composite id.
    /// </summary>
    private sealed class CoreParametroDoc
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("codigo")]
        public string Codigo { get; set; } = string.Empty;

        [JsonPropertyName("descri")]
        public string? Descri { get; set; }

        [JsonPropertyName("texto1")]
        public string? Texto1 { get; set; }

        [JsonPropertyName("texto2")]
        public string? Texto2 { get; set; }

        [JsonPropertyName("memo1")]
        public string? Memo1 { get; set; }

        [JsonPropertyName("memo2")]
        public string? Memo2 { get; set; }

        /// <summary>
        /// Int here while the database model uses short, matching the Int32 schema field.
        /// </summary>
        [JsonPropertyName("empres")]
        public int Empres { get; set; }
    }

    /// <summary>
    /// Id and Numero carry the same invariant-culture number text.
    /// </summary>
    private sealed class CoreGrupoDoc
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("numero")]
        public string Numero { get; set; } = string.Empty;

        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = string.Empty;
    }

    /// <summary>
    /// Id and Numero carry the same number text, and Login is searched by infix.
    /// </summary>
    private sealed class CoreUsuarioDoc
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("numero")]
        public string Numero { get; set; } = string.Empty;

        [JsonPropertyName("login")]
        public string Login { get; set; } = string.Empty;

        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = string.Empty;

        /// <summary>
        /// 1 unless the user row has Habili explicitly false.
        /// </summary>
        [JsonPropertyName("habili")]
        public int Habili { get; set; }
    }

    /// <summary>
    /// Id and Numero carry the same number text.
    /// </summary>
    private sealed class CoreVendedorDoc
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("numero")]
        public string Numero { get; set; } = string.Empty;

        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = string.Empty;

        /// <summary>
        /// 1 only when the row has Deshab explicitly true.
        /// </summary>
        [JsonPropertyName("deshab")]
        public int Deshab { get; set; }
    }

    /// <summary>
    /// Id and Numint carry the same number text. The cascade search filters on Id and returns
    /// Numint.
    /// </summary>
    private sealed class CoreCuentaDoc
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("numint")]
        public string Numint { get; set; } = string.Empty;

        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = string.Empty;

        [JsonPropertyName("denomi")]
        public string? Denomi { get; set; }

        [JsonPropertyName("cuit")]
        public string? Cuit { get; set; }

        [JsonPropertyName("mail")]
        public string? Mail { get; set; }

        [JsonPropertyName("telefo")]
        public string? Telefo { get; set; }

        [JsonPropertyName("movil")]
        public string? Movil { get; set; }

        [JsonPropertyName("tipo")]
        public int Tipo { get; set; }
    }

    /// <summary>
    /// Subset of the usecase fields, written to the separate permisos collection under the same
    /// sanitized-code id.
    /// </summary>
    private sealed class CorePermisoDoc
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("codigo")]
        public string Codigo { get; set; } = string.Empty;

        [JsonPropertyName("label")]
        public string? Label { get; set; }

        [JsonPropertyName("descri")]
        public string? Descri { get; set; }

        [JsonPropertyName("bloque")]
        public int Bloque { get; set; }
    }
}
