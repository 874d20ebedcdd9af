/*
 * Keeps one Typesense collection per alias filled with catalog articles read from the database,
 * and answers keyword searches against it by returning article codes. EnsureIndexedAsync picks one
 * of four paths: create the collection and run a full import; rebuild it when its infix fields or
 * field count no longer match configuration; leave it as it is; or refresh it in place by upsert
 * plus removal of documents that are no longer loaded. Both import paths load rows through
 * CargarArticulosConContextoAsync, which adds flattened attribute and family text, and send them
 * in batches through ImportarDocumentosLexicalAsync. BuscarAsync runs one search per query term
 * with optional numeric filters, intersects the results when there are several terms, and ranks
 * codes that contain a term first. Search fields, weights, infix flags, filter fields and typo
 * settings are read from configuration on each call, so the schema built at creation and the
 * parameters used at query time come from the same settings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioDbContext;
using Serilog;
using Typesense;

namespace SabioAPI.Services.Search
{
    /// <summary>
    /// Búsqueda léxica (keyword) sobre el catálogo usando Typesense File-Based.
    /// Colección dedicada: "catalogo_{alias}_v{SchemaVersion}".
    /// </summary>
    public class TypesenseCatalogoService : ICatalogoSearchService
    {
        /// <summary>
        /// Typesense client used for every collection, import, search and delete request made by
        /// this class.
        /// </summary>
        private readonly ITypesenseClient _client;
        /// <summary>
        /// Yields a database context per alias; each indexing pass creates its own context and
        /// disposes it when the pass ends.
        /// </summary>
        private readonly ISabioDbContextFactory _dbContextFactory;
        /// <summary>
        /// Source of search fields, filter fields, infix mode and typo settings; these are read
        /// again each time they are needed and are not cached in fields.
        /// </summary>
        private readonly IConfiguration _config;
        private const string CollectionPrefix = "catalogo_";
        /// <summary>
        /// Part of every collection name, so raising it makes GetCollectionName return a new name,
        /// and EnsureIndexedAsync builds that collection from scratch on its next call.
        /// </summary>
        private const int SchemaVersion = 1; // Incrementar si se cambia el schema

        public TypesenseCatalogoService(
            ITypesenseClient client,
            ISabioDbContextFactory dbContextFactory,
            IConfiguration config)
        {
            _client = client;
            _dbContextFactory = dbContextFactory;
            _config = config;
        }

        /// <summary>
        /// Example: alias "Demo" gives "catalogo_demo_v1"; lower-casing makes aliases that differ
        /// only in case share one collection. A null alias throws here, which EstaDisponibleAsync
        /// turns into false, while EnsureIndexedAsync and BuscarAsync let the exception propagate
        /// because they call this outside their try blocks.
        /// </summary>
        private string GetCollectionName(string alias) =>
            $"{CollectionPrefix}{alias.ToLower()}_v{SchemaVersion}";

        /// <summary>
        /// Falls back to the built-in list only when the section is missing or binds to null; a
        /// configured list replaces the defaults entirely, and its order sets the positional order
        /// of the query_by, weight and infix lists in BuildSearchParams.
        /// </summary>
        private List<TypesenseSearchFieldConfig> GetSearchFields() =>
            _config.GetSection("Settings:SabioIA:Typesense:SearchFields").Get<List<TypesenseSearchFieldConfig>>()
            ?? DefaultSearchFields();

        /// <summary>
        /// Campos de filtrado (facets) de la colección — no participan en búsqueda textual
        /// pero permiten filtros exactos tipo campo:=valor.
        /// </summary>
        private List<string> GetFilterFields() =>
            _config.GetSection("Settings:SabioIA:Typesense:FilterFields").Get<List<string>>()
            ?? new List<string>
            {
                "rubro", "subrub", "marca", "modelo", "tippro", "esliqui"
            };

        /// <summary>
        /// Default text fields with their relevance weights; only the three code fields have infix
        /// enabled, so substring matches inside codes work, while the other nine fields are
        /// searched without infix.
        /// </summary>
        private static List<TypesenseSearchFieldConfig> DefaultSearchFields() =>
            new()
            {
                new TypesenseSearchFieldConfig { Name = "codart", Weight = 10, Infix = true },
                new TypesenseSearchFieldConfig { Name = "codbar", Weight = 8, Infix = true },
                new TypesenseSearchFieldConfig { Name = "codabr", Weight = 8, Infix = true },
                new TypesenseSearchFieldConfig { Name = "descri", Weight = 7 },
                new TypesenseSearchFieldConfig { Name = "nommar", Weight = 5 },
                new TypesenseSearchFieldConfig { Name = "nomrub", Weight = 4 },
                new TypesenseSearchFieldConfig { Name = "nomsub", Weight = 3 },
                new TypesenseSearchFieldConfig { Name = "nommod", Weight = 3 },
                new TypesenseSearchFieldConfig { Name = "familias", Weight = 2 },
                new TypesenseSearchFieldConfig { Name = "atributos", Weight = 2 },
                new TypesenseSearchFieldConfig { Name = "nomtip", Weight = 1 },
                new TypesenseSearchFieldConfig { Name = "observ", Weight = 1 },
            };

        /// <summary>
        /// Outcomes by what RetrieveCollection finds: missing collection → create and import;
        /// documents present but schema differs from config → drop, recreate and import; matching
        /// schema without forceReindex → nothing; matching schema with forceReindex → refresh in
        /// place. An existing but empty collection skips the if block and falls through to
        /// creation, which only logs the conflict, and then to the import.
        /// </summary>
        public async Task EnsureIndexedAsync(string alias, CancellationToken ct = default, bool forceReindex = false)
        {
            var collectionName = GetCollectionName(alias);

            try
            {
                // Only TypesenseApiNotFoundException is caught here; other client errors, and
                // failures of the delete or create calls below, reach the caller, while import
                // errors are logged inside the indexing methods.
                var existing = await _client.RetrieveCollection(collectionName);
                if (existing.NumberOfDocuments > 0)
                {
                    // Verificar que el schema coincide con config (infix + campos comparables).
                    // Si cambió, re-indexar aunque la colección ya exista.
                    if (!SchemaCoincide(existing))
                    {
                        Log.Warning("[Typesense] Schema cambió en config. Re-creando colección {Collection}...", collectionName);
                        // Dropping first is required, because otherwise CrearColeccionAsync would
                        // hit a conflict, log it and keep the old schema.
                        await _client.DeleteCollection(collectionName, true);
                        await CrearColeccionAsync(collectionName);
                        await IndexarDocumentosLexicalAsync(alias, collectionName, ct);
                        return;
                    }

                    if (!forceReindex)
                    {
                        Log.Warning("[Typesense] Colección {Collection} ya existe con {Count} docs y schema correcto, saltando indexación (forceReindex=false)",
                            collectionName, existing.NumberOfDocuments);
                        return;
                    }

                    // forceReindex: refrescar documentos sin borrar la colección.
                    await RefrescarIndexLexicalAsync(alias, collectionName, ct);
                    return;
                }
            }
            catch (TypesenseApiNotFoundException)
            {
                // Colección no existe, crear
            }

            // Reached when the collection did not exist or exists with zero documents; in the
            // latter case creation logs "ya existía" and the import then fills the existing
            // collection.
            await CrearColeccionAsync(collectionName);
            await IndexarDocumentosLexicalAsync(alias, collectionName, ct);
        }

        /// <summary>
        /// Compara el schema actual de la colección con la config: campos infix y cantidad de campos.
        /// </summary>
        private bool SchemaCoincide(CollectionResponse existing)
        {
            // Only two things are compared: the set of infix-enabled field names, ignoring case,
            // and the total field count. CrearColeccionAsync does not store weights in the
            // collection, and they are sent at query time, so a change of weights alone never
            // triggers a rebuild.
            var searchFields = GetSearchFields();
            // Conjunto de campos configurados con Infix=true
            var infixEsperados = new HashSet<string>(
                searchFields.Where(f => f.Infix).Select(f => f.Name),
                StringComparer.OrdinalIgnoreCase);

            // Conjunto de campos con Infix=true en la colección actual
            var infixActuales = new HashSet<string>(
                existing.Fields.Where(f => f.Infix == true).Select(f => f.Name),
                StringComparer.OrdinalIgnoreCase);

            // Example: config marks codart, codbar and codabr as infix; a collection built with
            // only codart as infix fails here even though its field count is identical.
            if (!infixEsperados.SetEquals(infixActuales))
            {
                Log.Warning(
                    "[Typesense] Infix mismatch: config={Expected} vs colección={Actual}",
                    string.Join(",", infixEsperados),
                    string.Join(",", infixActuales));
                return false;
            }

            // Verificar que la cantidad de campos coincide (mismo schema de texto + filters)
            var filterCount = GetFilterFields().Count;
            // With the defaults this is 12 text fields + 6 filter fields = 18, matching the one
            // field per configured name that CrearColeccionAsync creates.
            var totalEsperado = searchFields.Count + filterCount;
            if (existing.Fields.Count != totalEsperado)
            {
                Log.Warning(
                    "[Typesense] Field count mismatch: esperado={Expected} actual={Actual}",
                    totalEsperado, existing.Fields.Count);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the schema from the same configuration lists that SchemaCoincide later checks, so
        /// a collection created here passes that check until the configuration changes.
        /// </summary>
        private async Task CrearColeccionAsync(string collectionName)
        {
            var searchFields = GetSearchFields();
            var filterFields = GetFilterFields();

            var fields = new List<Field>();
            
            // Campos de texto para búsqueda
            foreach (var sf in searchFields)
            {
                // Text fields are optional, so articles with null values still import; infix is
                // set per field from config and is what SchemaCoincide reads back.
                fields.Add(new Field(sf.Name, FieldType.String,
                    facet: false, optional: true, index: true, store: true, infix: sf.Infix));
            }

            // Campos de filtrado (facets) — exactos, no textuales (p.ej. tippro, rubro, marca, modelo)
            foreach (var f in filterFields)
            {
                // Typed Int64 so the short values passed to BuscarAsync compare numerically in
                // exact filters; being optional, a null value in a row does not reject the
                // document.
                fields.Add(new Field(f, FieldType.Int64, facet: true, optional: true));
            }

            var schema = new Schema(collectionName, fields);

            try
            {
                await _client.CreateCollection(schema);
                Log.Warning(
                    "[Typesense] Colección {Collection} creada con {TextFields} campos de texto ({InfixFields} con infix) y {FilterFields} filtros",
                    collectionName, searchFields.Count, searchFields.Count(f => f.Infix), filterFields.Count);
            }
            catch (TypesenseApiConflictException)
            {
                // A conflict means the name already exists; the existing schema is kept without
                // being compared to the one built here.
                Log.Warning("[Typesense] Colección {Collection} ya existía", collectionName);
            }
        }

        /// <summary>
        /// Full import used after creation: loads the alias's articles and upserts them without
        /// deleting anything. Every exception, including cancellation while loading, is logged and
        /// swallowed, so EnsureIndexedAsync returns normally even if the collection stays empty.
        /// </summary>
        private async Task IndexarDocumentosLexicalAsync(string alias, string collectionName, CancellationToken ct)
        {
            Log.Warning("[Typesense] Indexación inicial alias={Alias} colección={Collection}...", alias, collectionName);
            try
            {
                using var db = _dbContextFactory.CreateDbContext(alias);

                var articulos = await CargarArticulosConContextoAsync(db, alias, ct);

                if (articulos.Count == 0)
                {
                    Log.Warning("[Typesense] Sin artículos para alias={Alias}", alias);
                    return;
                }

                Log.Warning("[Typesense] Importando {Count} artículos aptos web para alias={Alias} → {Collection}",
                    articulos.Count, alias, collectionName);

                await ImportarDocumentosLexicalAsync(collectionName, alias, articulos);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Typesense] Error indexando alias={Alias}", alias);
            }
        }

        /// <summary>
        /// Refresca los documentos de una colección existente sin borrarla.
        /// Upsert por código + borrado de huérfanos.
        /// </summary>
        private async Task RefrescarIndexLexicalAsync(string alias, string collectionName, CancellationToken ct)
        {
            // Unlike the full import, an empty load returns before orphan removal, so a load that
            // yields no articles leaves every indexed document in place.
            Log.Warning("[Typesense] Refresco periódico alias={Alias} colección={Collection}...", alias, collectionName);
            try
            {
                using var db = _dbContextFactory.CreateDbContext(alias);

                var articulos = await CargarArticulosConContextoAsync(db, alias, ct);

                if (articulos.Count == 0)
                {
                    Log.Warning("[Typesense] Refresco: sin artículos para alias={Alias}, se mantiene índice actual", alias);
                    return;
                }

                // Upserting before orphan removal means articles still present are never missing
                // from the collection during the refresh; orphans are then computed against the
                // same list just imported.
                await ImportarDocumentosLexicalAsync(collectionName, alias, articulos);

                // Eliminar huérfanos
                var deleted = await EliminarHuerfanosAsync(collectionName, articulos, ct);

                Log.Warning("[Typesense] Refresco completado alias={Alias} colección={Collection}: {Count} artículos upsert, {Huerfanos} huérfanos eliminados",
                    alias, collectionName, articulos.Count, deleted);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Typesense] Error en refresco alias={Alias}", alias);
            }
        }

        /// <summary>Importa documentos en lotes a Typesense (upsert).</summary>
        private async Task ImportarDocumentosLexicalAsync(string collectionName, string alias, List<ArticuloTypesenseDoc> articulos)
        {
            // Batches of 2000; the same number is also passed to the client as its import batch
            // size. Example: 4500 articles → batches of 2000, 2000 and 500, logged as lotes 1, 2
            // and 3.
            const int batchSize = 2000;
            var totalErrors = 0;

            for (int i = 0; i < articulos.Count; i += batchSize)
            {
                var lote = articulos.Skip(i).Take(batchSize).Select(ToLexicalDoc).ToList();
                // Upsert replaces documents whose Id already exists and adds new ones, so running
                // an import again does not duplicate entries.
                var results = await _client.ImportDocuments(collectionName, lote, batchSize, ImportType.Upsert);

                // Results are reported per document; failed documents do not stop their batch or
                // later batches, and only the first error of each batch is logged.
                var errores = results.Where(r => !r.Success).ToList();
                if (errores.Count > 0)
                {
                    totalErrors += errores.Count;
                    Log.Warning("[Typesense] {ErrorCount} errores en lote {Batch} de alias={Alias}: {FirstError}",
                        errores.Count, i / batchSize + 1, alias, errores.First().Error);
                }
            }

            if (totalErrors > 0)
                Log.Warning("[Typesense] Indexación completada con {Errors} errores: alias={Alias}", totalErrors, alias);
            else
                Log.Warning("[Typesense] Indexación completada OK: alias={Alias}, artículos={Count}, colección={Collection}",
                    alias, articulos.Count, collectionName);
        }

        /// <summary>
        /// Projects each loaded article into the document type sent on import; Id is carried over,
        /// so upserts and orphan detection both key on the same value.
        /// </summary>
        private static ArticuloTypesenseLexicalDoc ToLexicalDoc(ArticuloTypesenseDoc art) =>
            new()
            {
                Id = art.Id,
                Codart = art.Codart,
                Descri = art.Descri,
                Codbar = art.Codbar,
                Codabr = art.Codabr,
                Nommar = art.Nommar,
                Nomrub = art.Nomrub,
                Nomsub = art.Nomsub,
                Nommod = art.Nommod,
                Nomtip = art.Nomtip,
                Observ = art.Observ,
                Atributos = art.Atributos,
                Familias = art.Familias,
                Rubro = art.Rubro,
                Subrub = art.Subrub,
                Marca = art.Marca,
                Modelo = art.Modelo,
                Tippro = art.Tippro,
                Esliqui = art.Esliqui,
            };

        /// <summary>
        /// Carga artículos con atributos aplanados (key: value) y
        /// familias concatenadas (TIPOFAM: DESCRI), en bulk para evitar N+1.
        /// </summary>
        private async Task<List<ArticuloTypesenseDoc>> CargarArticulosConContextoAsync(
            SabioDbContext.SabioDbContext db, string alias, CancellationToken ct)
        {
            // 1. Artículos aptos web
            var rows = await db.V_Catalogo
                .AsNoTracking()
                .Where(x => x.Vtaweb == 1 && (x.Perfil == 1 || x.Perfil == 4))
                .Select(x => new
                {
                    x.Codart, x.Descri, x.Codbar, x.Codabr,
                    x.Nommar, x.Nomrub, x.Nomsub, x.Nommod, x.Nomtip, x.Observ,
                    x.Rubro, x.Subrub, x.Marca, x.Modelo, x.Tippro, x.Esliqui
                })
                .ToListAsync(ct);

            // Id comes from ArticuloTypesenseDoc.SanitizarId(Codart), the same function
            // BuscarAsync applies to candidate codes, so its Id filters match stored Ids. A null
            // Esliqui becomes 0, and BuildFilterBy never emits a zero value, so such articles are
            // found only when no esliqui filter is given.
            var articulos = rows.Select(x => new ArticuloTypesenseDoc
            {
                Id = ArticuloTypesenseDoc.SanitizarId(x.Codart),
                Codart = x.Codart,
                Descri = x.Descri,
                Codbar = x.Codbar,
                Codabr = x.Codabr,
                Nommar = x.Nommar,
                Nomrub = x.Nomrub,
                Nomsub = x.Nomsub,
                Nommod = x.Nommod,
                Nomtip = x.Nomtip,
                Observ = x.Observ,
                Rubro = x.Rubro,
                Subrub = x.Subrub,
                Marca = x.Marca,
                Modelo = x.Modelo,
                Tippro = x.Tippro,
                Esliqui = x.Esliqui ?? 0,
            }).ToList();

            // With no articles, the attribute and family queries are skipped.
            if (articulos.Count == 0) return articulos;

            // 2. Atributos con nombre de tabla: catálogo {numero→nombre}
            var atributoNombres = await db.Atributos
                .AsNoTracking()
                .Where(a => a.Nombre != null)
                .ToDictionaryAsync(a => a.Numero, a => a.Nombre!, ct);

            // 3. Valores de atributos por artículo (resumen tipo "COLOR: NEGRO TAMAÑO: 6 MTS")
            var atributosPorArticulo = await db.Atributos_Articulos
                .AsNoTracking()
                .Join(
                    db.V_Catalogo.Where(v => v.Vtaweb == 1 && (v.Perfil == 1 || v.Perfil == 4)),
                    aa => aa.Codart,
                    v => v.Codart,
                    (aa, _) => new { aa.Codart, aa.Atributo, aa.Valor })
                .Where(x => x.Valor != null && x.Valor != "")
                .ToListAsync(ct);

            // The attribute query joins V_Catalogo with the same conditions as the article query,
            // so only loaded articles get rows. Values are grouped by code and joined with spaces,
            // and an attribute number missing from atributoNombres contributes its bare value:
            // values NEGRO (attribute named COLOR) and 6 MTS (attribute with no name) give "COLOR:
            // NEGRO 6 MTS".
            var resumenPorCodart = atributosPorArticulo
                .GroupBy(a => a.Codart)
                .ToDictionary(
                    g => g.Key,
                    g => string.Join(" ", g.Select(a =>
                        atributoNombres.TryGetValue(a.Atributo, out var nombre)
                            ? $"{nombre}: {a.Valor}"
                            : a.Valor)
                        .Where(s => !string.IsNullOrWhiteSpace(s))));

            foreach (var art in articulos)
            {
                // Articles without attribute rows keep Atributos unset; the lookup uses the exact
                // Codart key produced by the grouping.
                if (resumenPorCodart.TryGetValue(art.Codart, out var resumen))
                    art.Atributos = resumen;
            }

            // 4. Familias con nombre de tipo de familia: "TIPOFAM: DESCRI" agrupadas por código
            var familias = await db.Familias_Articulos
                .AsNoTracking()
                .Join(
                    db.V_Catalogo.Where(v => v.Vtaweb == 1 && (v.Perfil == 1 || v.Perfil == 4)),
                    fa => fa.Origen,
                    v => v.Codart,
                    (fa, _) => new { fa.Origen, fa.Tipo, fa.Descri })
                .Join(
                    db.Familias_Tipo,
                    fa => fa.Tipo,
                    ft => ft.Numero,
                    (fa, ft) => new { fa.Origen, Nombre = ft.Nombre, fa.Descri })
                .Where(x => x.Descri != null && x.Descri != "")
                .ToListAsync(ct);

            // The inner join with Familias_Tipo drops families whose Tipo has no row there; the
            // rest become "NOMBRE: DESCRI" pairs joined by spaces and grouped by Origen, the
            // column joined to the article code.
            var familiasPorCodart = familias
                .GroupBy(f => f.Origen)
                .ToDictionary(
                    g => g.Key,
                    g => string.Join(" ", g.Select(f => $"{f.Nombre}: {f.Descri}")
                        .Where(s => !string.IsNullOrWhiteSpace(s))));

            foreach (var art in articulos)
            {
                if (familiasPorCodart.TryGetValue(art.Codart, out var fam))
                    art.Familias = fam;
            }

            return articulos;
        }

        /// <summary>Elimina de Typesense los docs cuyo ID ya no está en el set actual.</summary>
        private async Task<int> EliminarHuerfanosAsync(string collectionName,
            List<ArticuloTypesenseDoc> articulos, CancellationToken ct)
        {
            // Ordinal comparison, so Ids that differ only in case count as different documents.
            var idsActuales = new HashSet<string>(articulos.Select(a => a.Id), StringComparer.Ordinal);

            // Traer todos los IDs de Typesense (paginado)
            var idsEnTypesense = new List<string>();
            int tsPage = 1;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // A wildcard query that pages through every document, 250 at a time; codart is
                // given as query_by, but a "*" query matches all documents.
                var search = new SearchParameters("*", "codart") { PerPage = 250, Page = tsPage };
                var result = await _client.Search<ArticuloTypesenseDoc>(collectionName, search);
                // Example: 600 documents → pages of 250, 250 and 100, stopping on the short page;
                // with exactly 500, the third page comes back empty and this check ends the loop.
                if (result.Hits == null || result.Hits.Count == 0) break;
                idsEnTypesense.AddRange(result.Hits.Select(h => h.Document.Id));
                if (result.Hits.Count < 250) break;
                tsPage++;
            }

            // All Ids are collected before any delete, so removals cannot shift the pages that are
            // still being read.
            var idsHuerfanos = idsEnTypesense.Where(id => !idsActuales.Contains(id)).ToList();
            int deleted = 0;
            // Each delete is attempted on its own; a failed one is logged, not counted, and does
            // not stop the rest. ct is not checked inside this loop.
            foreach (var id in idsHuerfanos)
            {
                try
                {
                    await _client.DeleteDocument<ArticuloTypesenseDoc>(collectionName, id);
                    deleted++;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[Typesense] Error eliminando huérfano id={Id}", id);
                }
            }

            if (deleted > 0)
                Log.Warning("[Typesense] Eliminados {N} huérfanos de la colección {Collection}", deleted, collectionName);

            // Counts only successful deletions, which the refresh log reports.
            return deleted;
        }

        /// <summary>
        /// Returns article codes, not documents. The result is an empty list for blank input
        /// without filters, when nothing matches, and on any exception inside the try block. topK
        /// caps single-term results and, with several terms, the initial candidate set.
        /// </summary>
        public async Task<List<string>> BuscarAsync(string alias, string query, int topK = 1000,
            short? rubr = null, short? subr = null, short? marc = null, short? modelo = null,
            short? tipoProd = null, short? esliqui = null)
        {
            var collectionName = GetCollectionName(alias);
            try
            {
                // Example: "  +tornillo 8mm+ " → "tornillo 8mm"; only leading and trailing plus
                // signs are removed, not inner ones.
                var term = (query ?? string.Empty).Trim().Trim('+').Trim();
                var filterBy = BuildFilterBy(rubr, subr, marc, modelo, tipoProd, esliqui);

                // Sin query de texto pero con filtros facetados → buscar solo por los filtros
                // (Typesense requiere q="*" para búsquedas sin término textual, pero aplica filter_by)
                if (string.IsNullOrEmpty(term))
                {
                    if (string.IsNullOrEmpty(filterBy)) return new List<string>();
                    // "*" then runs as a single term, so the single-term path performs a
                    // filter-only search; the later ranking reorders only codes that literally
                    // contain "*".
                    term = "*";
                }

                // Splits on spaces only; a piece made only of other whitespace, such as a tab
                // between two spaces, trims to empty and is dropped by the length check.
                var terms = term.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim())
                    .Where(t => t.Length >= 1)
                    .ToArray();

                if (terms.Length == 0) return new List<string>();

                // Un solo término: búsqueda normal con filterBy
                if (terms.Length == 1)
                {
                    var lista = await SearchTermAsync(collectionName, terms[0], topK, filterBy);
                    // Ranking example: codes [X1, AB12, CAB] with term "ab" → AB12 and CAB match
                    // without regard to case and move ahead in their original order, giving AB12,
                    // CAB, X1.
                    return OrdenarPorCoincidenciaEnCodigo(lista, terms);
                }

                // Modo AND: intersección ordenada por frecuencia ascendente
                // (el más raro primero → menor candidato inicial)
                var termCounts = await Task.WhenAll(terms.Select(async t =>
                {
                    // Count-only probes: one result per page is enough because only Found is read,
                    // and the probes for all terms run concurrently with the same facet filters.
                    var p = BuildSearchParams(t, 1);
                    p.FilterBy = filterBy;
                    var r = await _client.Search<ArticuloTypesenseDoc>(collectionName, p);
                    return (term: t, found: r.Found);
                }));

                // Example: tornillo found 900, inox 40, 8mm 120 → order inox, 8mm, tornillo. The
                // rarest term seeds the candidates, at most topK of its codes, so later checks
                // cover the fewest Ids.
                var orderedTerms = termCounts.OrderBy(c => c.found).Select(c => c.term).ToArray();

                // Buscar el término más raro y obtener su conjunto de codarts (hasta topK)
                var candidates = await SearchTermAsync(collectionName, orderedTerms[0], topK, filterBy);

                // Progresivamente filtrar por cada término siguiente
                for (int i = 1; i < orderedTerms.Length && candidates.Count > 0; i++)
                {
                    // Usar el set de candidatos como filtro por ID (IN) para verificar pertenencia
                    // Dividir en lotes de 100 para evitar URLs demasiado largas
                    var ids = candidates.Select(c => ArticuloTypesenseDoc.SanitizarId(c)).ToList();
                    var allVerified = new List<string>();
                    // Candidates are codes, so they go through SanitizarId to match document Ids.
                    // Example: 230 candidates → Id batches of 100, 100 and 30, each searched with
                    // the next term, limited to that batch and the active facet filters.
                    for (int j = 0; j < ids.Count; j += 100)
                    {
                        var loteIds = ids.Skip(j).Take(100).ToList();
                        var idFilter = $"id:[{string.Join(",", loteIds)}]";
                        var combinedFilter = filterBy == null ? idFilter : $"{filterBy} && {idFilter}";
                        // topK equals the batch size, since no more documents than that can pass
                        // the Id filter.
                        var verified = await SearchTermAsync(collectionName, orderedTerms[i], loteIds.Count, combinedFilter);
                        allVerified.AddRange(verified);
                    }
                    var verifiedSet = new HashSet<string>(allVerified, StringComparer.Ordinal);
                    // Filtering the existing list keeps the rarest term's relevance order; the
                    // outer loop stops early once no candidates remain.
                    candidates = candidates.Where(c => verifiedSet.Contains(c)).ToList();
                }

                // Ranking counts all original terms, not only the one that seeded the candidates.
                return OrdenarPorCoincidenciaEnCodigo(candidates, terms);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Typesense] Error buscando en alias={Alias}, query={Query}", alias, query);
                // Callers get the same empty list on failure as on a search with no hits; only the
                // log tells them apart.
                return new List<string>();
            }
        }

        /// <summary>
        /// Prioriza artículos cuyo código contenga los términos buscados,
        /// manteniendo el orden original entre los que empatan.
        /// </summary>
        private static List<string> OrdenarPorCoincidenciaEnCodigo(IReadOnlyList<string> codarts, string[] terms) =>
            codarts
                .Select((c, i) => (codart: c, index: i))
                .OrderByDescending(x => terms.Count(t => x.codart.Contains(t, StringComparison.OrdinalIgnoreCase)))
                .ThenBy(x => x.index)
                .Select(x => x.codart)
                .ToList();

        /// <summary>
        /// Construye parámetros de búsqueda con weights, typos configurables y infix por campo.
        /// </summary>
        private SearchParameters BuildSearchParams(string term, int perPage)
        {
            // Read on every call, so each page request made by SearchTermAsync reads the
            // configuration again.
            var searchFields = GetSearchFields();
            // The configured mode applies only to fields with Infix=true; every other field gets
            // "off".
            var infixMode = _config["Settings:SabioIA:Typesense:InfixMode"] ?? "always";

            // Passed on to Typesense unchanged as text; only the two minimum-length settings are
            // parsed as numbers.
            var numTypos = _config["Settings:SabioIA:Typesense:NumTypos"] ?? "2";
            // Set only when configured; otherwise Typesense's own defaults apply.
            var minLen1Typo = _config.GetValue<int?>("Settings:SabioIA:Typesense:MinLen1Typo");
            var minLen2Typo = _config.GetValue<int?>("Settings:SabioIA:Typesense:MinLen2Typo");

            var fieldsStr = string.Join(",", searchFields.Select(f => f.Name));
            var weightsStr = string.Join(",", searchFields.Select(f => f.Weight));
            // Example with defaults: query_by "codart,codbar,codabr,descri,…", weights
            // "10,8,8,7,5,4,3,3,2,2,1,1", infix "always,always,always,off,…"; the three lists line
            // up by position.
            var infixStr = string.Join(",", searchFields.Select(f => f.Infix ? infixMode : "off"));

            // Typos are disabled for numeric and alphanumeric tokens, so codes and barcodes must
            // match exactly or through infix, while plain words may still match with typos.
            var searchParams = new SearchParameters(term, fieldsStr)
            {
                QueryByWeights = weightsStr,
                Infix = infixStr,
                PerPage = perPage,
                Page = 1,
                NumberOfTypos = numTypos,
                EnableTyposForNumericalTokens = false,
                EnableTyposForAlphaNumericalTokens = false
            };

            if (minLen1Typo.HasValue)
                searchParams.MinLen1Typo = minLen1Typo.Value;
            if (minLen2Typo.HasValue)
                searchParams.MinLen2Typo = minLen2Typo.Value;

            return searchParams;
        }

        /// <summary>
        /// Busca un único término con paginación. Retorna codarts encontrados.
        /// </summary>
        private async Task<List<string>> SearchTermAsync(string collectionName, string term, int topK, string? filterBy)
        {
            var codarts = new List<string>();
            int page = 1;
            // Example: topK 1000 → up to four requests of 250 each.
            int remaining = topK;

            while (remaining > 0)
            {
                int perPage = Math.Min(remaining, 250);
                var searchParams = BuildSearchParams(term, perPage);
                searchParams.Page = page;
                searchParams.FilterBy = filterBy;

                var result = await _client.Search<ArticuloTypesenseDoc>(collectionName, searchParams);

                // A null Hits list is treated as an empty page; hits without a Codart are skipped,
                // so fewer than topK codes can come back even when pages are full.
                foreach (var hit in result.Hits ?? Array.Empty<Hit<ArticuloTypesenseDoc>>())
                {
                    if (!string.IsNullOrEmpty(hit.Document.Codart))
                        codarts.Add(hit.Document.Codart);
                }

                remaining -= perPage;
                page++;
                // A page shorter than requested means there are no more results; otherwise the
                // loop ends once topK results have been requested.
                if ((result.Hits?.Count ?? 0) < perPage) break; // Última página
            }

            return codarts;
        }

        /// <summary>
        /// Construye el filter_by de Typesense según los parámetros facetados proporcionados.
        /// Retorna null si ningún parámetro es mayor que cero (sin filtro).
        /// </summary>
        private static string? BuildFilterBy(
            short? rubr, short? subr, short? marc, short? modelo, short? tipoProd, short? esliqui)
        {
            // Only positive values produce clauses; null, zero and negative values are ignored.
            // Example: rubr 3 and marc 7, others null → "rubro:=3 && marca:=7"; all null → null,
            // which callers treat as no filter.
            var parts = new List<string>();
            if (rubr is > 0) parts.Add($"rubro:={rubr}");
            if (subr is > 0) parts.Add($"subrub:={subr}");
            if (marc is > 0) parts.Add($"marca:={marc}");
            if (modelo is > 0) parts.Add($"modelo:={modelo}");
            if (tipoProd is > 0) parts.Add($"tippro:={tipoProd}");
            if (esliqui is > 0) parts.Add($"esliqui:={esliqui}");
            return parts.Count > 0 ? string.Join(" && ", parts) : null;
        }

        /// <summary>
        /// Reports whether the alias's collection exists and holds at least one document; any
        /// failure, including a missing collection or a null alias, yields false instead of an
        /// exception.
        /// </summary>
        public async Task<bool> EstaDisponibleAsync(string alias)
        {
            try
            {
                var collectionName = GetCollectionName(alias);
                var col = await _client.RetrieveCollection(collectionName);
                return col.NumberOfDocuments > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
