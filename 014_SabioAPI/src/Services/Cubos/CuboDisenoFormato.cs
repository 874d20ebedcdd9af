/*
 * Reads and writes a cube's saved design. Serializar wraps a layout in a JSON envelope. Leer picks
 * the format from the bytes: a leading '{' means that JSON, bytes that contain an XML declaration
 * are plain desktop XML, and anything else is tried through decompression first. Desktop XML is
 * cut out of the bytes, parsed and handed to LectorEscritorio, which checks every field, measure,
 * filter, sort and drill against the schema and the cube data to build the web layout. Problems
 * that still allow a result go into the caller's notice list, while unreadable input is logged,
 * noted and returned as null.
 */
using QuataTia.DTOs.Cubos;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SabioAPI.Services.Cubos
{
    /// <summary>
    /// El diseño de un cubo tal como se guarda: el JSON propio del navegador o el XML del diseño de
    /// escritorio, que puede venir en texto plano o comprimido. El de escritorio se traduce al layout web.
    /// </summary>
    internal static class CuboDisenoFormato
    {
        /// <summary>
        /// Separates the parts of one saved drill entry: part 0 is the child field's unique name,
        /// part 1 is the segment that CortesDeFecha matches, and part 2 is the member list.
        /// </summary>
        private const string SepDrill = "|%|";

        /// <summary>
        /// Separates the member unique names inside part 2 of a drill entry.
        /// </summary>
        private const string SepMiembros = "~%~";

        /// <summary>
        /// Used only for reading, so the stored property names match regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

        /// <summary>Marca el inicio del XML de un diseño de escritorio.</summary>
        private static readonly byte[] InicioXml = "<?xml"u8.ToArray();

        /// <summary>Cierre del XML de un diseño de escritorio.</summary>
        private const string FinXml = "</TOLAPGridSerializer>";

        /// <summary>
        /// True only for more than four bytes whose first four bytes match the fixed signature, so
        /// null or short input returns false.
        /// </summary>
        public static bool EsEscritorio(byte[]? blob)
            => blob is { Length: > 4 } && blob[0] == (byte)'U' && blob[1] == (byte)'R'
                && blob[2] == (byte)'C' && blob[3] == (byte)'F';

        /// <summary>
        /// The layout is wrapped in PivotDisenoDTO, so the output starts with '{'. That is why Leer
        /// sends it back through its JSON branch and unwraps .Layout.
        /// </summary>
        public static byte[] Serializar(PivotLayoutDTO layout)
            => JsonSerializer.SerializeToUtf8Bytes(new PivotDisenoDTO { Layout = layout });

        /// <summary>
        /// Acepta el JSON propio, el XML de escritorio sin comprimir y el XML comprimido. Si el diseño no se
        /// puede leer, deja un aviso y devuelve null.
        /// </summary>
        public static PivotLayoutDTO? Leer(byte[]? blob, CuboEsquema esquema, CuboDatos datos, List<string> avisos)
        {
            // An empty or missing design is simply absent, so no notice is added here.
            if (blob is null || blob.Length <= 0)
            {
                return null;
            }
            try
            {
                // The format is decided by the first byte. JSON is checked before the XML search,
                // so a JSON blob whose text contains an XML declaration still goes through the
                // JSON branch.
                if (blob[0] == (byte)'{')
                {
                    return JsonSerializer.Deserialize<PivotDisenoDTO>(blob, Json)?.Layout;
                }
                // The declaration may appear anywhere in the bytes, not only at offset 0, because
                // LeerEscritorio skips whatever comes before it.
                if (blob.AsSpan().IndexOf(InicioXml) >= 0)
                {
                    // XML sin comprimir.
                    return LeerEscritorio(blob, esquema, datos, avisos);
                }
                // With neither JSON nor XML text present, the bytes are assumed to be compressed.
                // A null result means no decompression attempt produced XML, and it returns null
                // without a notice.
                var xml = Descomprimir(blob);
                return xml is null ? null : LeerEscritorio(xml, esquema, datos, avisos);
            }
            catch (Exception ex) when (ex is JsonException or XmlException or InvalidOperationException)
            {
                // Only JSON, XML and invalid-operation exceptions are turned into a notice. Any
                // other exception reaches the caller.
                Comunes.MyLogger.logger.Warning(ex, "Diseño de cubo ilegible");
                avisos.Add("El diseño guardado no se pudo leer; se muestra el layout inicial.");
                return null;
            }
        }

        /// <summary>
        /// Prueba zlib, deflate y gzip; devuelve el primer resultado que contiene XML.
        /// </summary>
        private static byte[]? Descomprimir(byte[] blob)
        {
            // El flujo comprimido puede empezar después de unos bytes de cabecera; se prueba desde cada
            // uno de los primeros 512.
            for (int inicioFlujo = 0; inicioFlujo < Math.Min(blob.Length, 512); inicioFlujo++)
            {
                // Inside each start offset, zlib is tried first, then raw deflate, then gzip. The
                // first attempt whose output contains the XML declaration wins.
                foreach (Func<Stream, Stream> metodo in new Func<Stream, Stream>[] {
                    s => new ZLibStream(s, CompressionMode.Decompress), s => new DeflateStream(s, CompressionMode.Decompress),
                    s => new GZipStream(s, CompressionMode.Decompress) })
                {
                    // A format that does not match throws InvalidDataException. That exception is
                    // swallowed so the next method or offset is tried.
                    try
                    {
                        // The source stream covers the blob from the current offset to its end, so
                        // header bytes before that offset are skipped.
                        using var origen = new MemoryStream(blob, inicioFlujo, blob.Length - inicioFlujo);
                        using var flujo = metodo(origen);
                        using var salida = new MemoryStream();
                        var buffer = new byte[81920];
                        int n;
                        // Reading stops at end of stream or once the output has reached 64 << 20 =
                        // 67,108,864 bytes. The check runs before each write, so the last chunk
                        // can go past that size.
                        while ((n = flujo.Read(buffer, 0, buffer.Length)) > 0 && salida.Length < (64 << 20))
                        {
                            salida.Write(buffer, 0, n);
                        }
                        var xml = salida.ToArray();
                        // Output that decompresses without error but has no XML declaration is
                        // thrown away, and the search continues.
                        if (xml.AsSpan().IndexOf(InicioXml) >= 0)
                        {
                            return xml;
                        }
                    }
                    catch (InvalidDataException) { }
                }
            }
            // Every offset from 0 to 511 was tried with all three methods without finding XML.
            return null;
        }

        private static PivotLayoutDTO? LeerEscritorio(byte[] blob, CuboEsquema esquema, CuboDatos datos, List<string> avisos)
        {
            // Bytes before the XML declaration are ignored. A missing declaration gives null with
            // no notice.
            int inicio = blob.AsSpan().IndexOf(InicioXml);
            if (inicio < 0)
            {
                return null;
            }
            // Decoding starts at the declaration and runs to the end of the blob, so any binary
            // tail is still text at this point.
            var texto = Encoding.UTF8.GetString(blob, inicio, blob.Length - inicio);
            // The first occurrence of the closing root tag ends the document. Without it the
            // design is treated as absent.
            int fin = texto.IndexOf(FinXml, StringComparison.Ordinal);
            if (fin < 0)
            {
                return null;
            }
            // The substring keeps the closing tag itself, and anything after it is dropped.
            // Malformed XML throws XmlException, which Leer turns into a notice.
            var raiz = XDocument.Parse(texto.Substring(0, fin + FinXml.Length)).Root;
            // The reader keeps the caller's notice list, so its warnings reach whoever called
            // Leer.
            var lector = new LectorEscritorio(esquema, datos, avisos);
            return lector.Convertir(raiz);
        }

        /// <summary>Traduce el XML de un diseño de escritorio al layout web.</summary>
        private sealed class LectorEscritorio
        {
            /// <summary>
            /// Maps the desktop date level names to the web level keys, ignoring case. For example,
            /// "año" maps to "Anio".
            /// </summary>
            private static readonly Dictionary<string, string> NivelesFecha = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Año"] = "Anio", ["Trimestre"] = "Trimestre", ["Mes"] = "Mes", ["Semana"] = "Semana", ["Dia"] = "Dia",
            };

            /// <summary>
            /// These three fields are set once in the constructor and shared by every conversion
            /// step.
            /// </summary>
            private readonly CuboEsquema _esquema;
            private readonly CuboDatos _datos;
            private readonly List<string> _avisos;

            public LectorEscritorio(CuboEsquema esquema, CuboDatos datos, List<string> avisos)
            {
                _esquema = esquema;
                _datos = datos;
                _avisos = avisos;
            }

            /// <summary>
            /// Converts the XML root into a layout. A missing axes section returns an empty layout
            /// instead of null.
            /// </summary>
            public PivotLayoutDTO Convertir(XElement? raiz)
            {
                var layout = new PivotLayoutDTO();
                var ejes = Hijo(Hijo(raiz, "AxesLayout"), "TSerializedLayout");
                if (ejes is null)
                {
                    return layout;
                }
                // The date cut-offs are computed before the axes because Eje needs them to expand
                // date fields.
                var cortes = CortesDeFecha(ejes);
                // Rows, columns and filter fields are built before LeerDrills, because drills are
                // placed by looking up their field in the rows and columns.
                layout.Filas = Eje(ejes, "RowHierarchies", cortes);
                layout.Columnas = Eje(ejes, "ColumnHierarchies", cortes);
                layout.CamposFiltro = Eje(ejes, "PageHierarchies", cortes);
                // A measure that no longer resolves is reported and skipped. The remaining
                // measures keep their order.
                foreach (var elemento in Hijos(Hijo(ejes, "Measures"), "TSerializedMeasure"))
                {
                    // Takes only the last bracketed segment, for example "[Measures].[Suma
                    // Importe]" gives "Suma Importe".
                    var nombre = UltimoSegmento(Texto(elemento, "UniqueName"));
                    var medida = Medida(nombre);
                    if (medida is null)
                    {
                        _avisos.Add("La medida «" + nombre + "» ya no existe en el cubo.");
                    }
                    else
                    {
                        layout.Medidas.Add(medida);
                    }
                }
                // Hierarchies are read from the root, not from the axes section.
                LeerJerarquias(raiz, layout);
                LeerDrills(ejes, layout);
                // Sorting by value is switched on only when a value-sorted column is present. Any
                // direction other than ascending, including a missing one, counts as descending.
                if (Texto(ejes, "ValueSortedColumn") is not null)
                {
                    layout.Orden.PorValor = true;
                    layout.Orden.Descendente = !string.Equals(Texto(ejes, "ValueSortingDirection"), "sdAscending", StringComparison.OrdinalIgnoreCase);
                }
                return layout;
            }

            /// <summary>Cuántos niveles de cada columna de fecha abren los drills guardados (de 1 a 5).</summary>
            private Dictionary<string, int> CortesDeFecha(XElement ejes)
            {
                // Keyed by the date column name, ignoring case. A column with no matching drill is
                // absent and reads as 0 through GetValueOrDefault.
                var cortes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var drill in Hijos(Hijo(ejes, "Drills"), "string"))
                {
                    // Drill entries with fewer than two parts carry no segment to match and are
                    // skipped.
                    var partes = drill.Value.Split(SepDrill);
                    if (partes.Length < 2) continue;
                    // Matches a segment like "[Fecha].[<32 hex digits>]3", capturing the column
                    // name and a single trailing digit.
                    var seg = Regex.Match(partes[1].Trim(), @"^\[(?<col>[^\]]+)\]\.\[[0-9A-F]{32}\](?<n>\d)$", RegexOptions.IgnoreCase);
                    if (!seg.Success) continue;
                    var campo = _esquema.Campo(seg.Groups["col"].Value);
                    // Only whole-date fields count, so a drill on a non-date column leaves no
                    // cut-off.
                    if (campo is not { Tipo: CuboTipoCampo.SoloFecha }) continue;
                    // The digit is forced into 1 to 5, so 0 becomes 1 and 7 becomes 5.
                    var n = Math.Clamp(int.Parse(seg.Groups["n"].Value), 1, 5);
                    var columna = campo.Columna;
                    // Keeps the deepest cut-off per column. Drills with digits 2 and 4 on Fecha
                    // leave Fecha = 4.
                    cortes[columna] = Math.Max(cortes.GetValueOrDefault(columna), n);
                }
                return cortes;
            }

            /// <summary>
            /// Los campos de un eje. Una fecha que no es el último campo se reemplaza por sus primeros niveles
            /// según el corte de sus drills (uno si otro nivel de la misma columna viene después).
            /// </summary>
            private List<string> Eje(XElement ejes, string nombre, Dictionary<string, int> cortes)
            {
                var ids = new List<string>();
                // The first pass turns each stored name into a field id. Names that do not resolve
                // are reported by their last segment and dropped.
                foreach (var elemento in Hijos(Hijo(ejes, nombre), "string"))
                {
                    var id = Campo(elemento.Value);
                    if (id is null)
                    {
                        _avisos.Add($"El campo «{UltimoSegmento(elemento.Value)}» ya no existe en el cubo.");
                    }
                    else
                    {
                        ids.Add(id);
                    }
                }
                // The second pass expands date fields. It uses the already filtered id list, so
                // dropped fields do not count as later fields.
                var resultado = new List<string>();
                for (int i = 0; i < ids.Count; i++)
                {
                    var campo = _esquema.Campo(ids[i]);
                    bool ultimo = i == ids.Count - 1;
                    // Non-date fields are kept as they are. A date field in the last position is
                    // also kept, because nothing comes after it.
                    if (campo is not { Tipo: CuboTipoCampo.SoloFecha } || ultimo)
                    {
                        resultado.Add(ids[i]);
                        continue;
                    }
                    var prefijo = campo.Columna + "|";
                    int corte = cortes.GetValueOrDefault(campo.Columna);
                    // With no drill cut-off, a later id that starts with the column name followed
                    // by "|" forces a cut-off of 1, so the date opens at least to its first level.
                    if (corte == 0 && ids.Skip(i + 1).Any(x => x.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)))
                    {
                        corte = 1;
                    }
                    // A date with no cut-off and no later level of its own column stays as the
                    // whole date field.
                    if (corte == 0)
                    {
                        resultado.Add(ids[i]);
                    }
                    else
                    {
                        // Replaces the date with its first corte levels and skips levels already
                        // on the axis. For example, with a cut-off of 2 where the second level
                        // already appears later, only the first level is inserted here.
                        resultado.AddRange(campo.Niveles.Take(corte).Where(n => !ids.Contains(n, StringComparer.OrdinalIgnoreCase)));
                    }
                }
                return resultado;
            }

            /// <summary>
            /// El orden descendente por nombre y los filtros de cada jerarquía: los miembros visibles, o si no
            /// hay, los ocultos como exclusión. Las fechas enteras no se filtran.
            /// </summary>
            private void LeerJerarquias(XElement? raiz, PivotLayoutDTO layout)
            {
                // Reads the Hierarchies section. A missing section leaves the enumeration empty,
                // and nothing is added.
                var jerarquias = Hijo(Hijo(raiz, "Hierarchies"), "ArrayOfTSerializedHierarchy");
                foreach (var jerarquia in Hijos(jerarquias, "TSerializedHierarchy"))
                {
                    var id = Campo(Texto(jerarquia, "UniqueName"));
                    // Only the first level of each hierarchy is read. Hierarchies with no level or
                    // with an unresolved field are skipped.
                    var nivel = Hijos(Hijo(jerarquia, "Levels"), "TSerializedLevel").FirstOrDefault();
                    if (id is null || nivel is null) continue;
                    // Descending by name is recorded even when the hierarchy carries no filter.
                    if (string.Equals(Texto(nivel, "SortType"), "msNameDesc", StringComparison.OrdinalIgnoreCase))
                    {
                        layout.Orden.CamposDescendentes.Add(id);
                    }
                    // Members keep only their last segment, which is the label compared against
                    // the level data.
                    var visibles = Hijos(Hijo(nivel, "VisibleMembers"), "string").Select(e => UltimoSegmento(e.Value)).ToList();
                    var ocultos = Hijos(Hijo(nivel, "UnvisibleMembers"), "string").Select(e => UltimoSegmento(e.Value)).ToList();
                    // A hierarchy with neither visible nor hidden members has no filter.
                    if (visibles.Count == 0 && ocultos.Count == 0) continue;
                    // Filters on a whole date field are dropped with a notice, because the field
                    // is not a single level with labels.
                    if (_esquema.Campo(id) is { Tipo: CuboTipoCampo.SoloFecha })
                    {
                        _avisos.Add($"El filtro sobre la fecha «{id}» no se pudo llevar; filtrá por Año, Mes o Día.");
                        continue;
                    }
                    // Visible members win. The filter becomes an exclusion of the hidden members
                    // only when no member is listed as visible.
                    var filtro = visibles.Count > 0
                        ? new PivotFiltroDTO { Campo = id, Excluir = false, Valores = visibles }
                        : new PivotFiltroDTO { Campo = id, Excluir = true, Valores = ocultos };
                    // Labels are looked up in the level built from the current data, so values
                    // outside the queried period return code -1.
                    var nivelDatos = _esquema.Nivel(_datos, id);
                    var ausentes = filtro.Valores.Where(v => nivelDatos.CodigoDe(v) < 0).ToList();
                    // A warning is added only for an inclusion filter where every value is
                    // missing. The filter is added even then.
                    if (ausentes.Count > 0 && !filtro.Excluir && ausentes.Count == filtro.Valores.Count)
                    {
                        _avisos.Add($"Ningún valor del filtro de «{_esquema.NombreNivel(id)}» está en el período consultado.");
                    }
                    layout.Filtros.Add(filtro);
                }
            }

            /// <summary>
            /// Los drills guardados: un nivel expandido entero, la ruta completa de un miembro o, si la ruta no
            /// se puede armar, el miembro suelto de su nivel.
            /// </summary>
            private void LeerDrills(XElement ejes, PivotLayoutDTO layout)
            {
                // Identical drill strings are handled once, compared by exact ordinal text.
                var vistos = new HashSet<string>(StringComparer.Ordinal);
                foreach (var elemento in Hijos(Hijo(ejes, "Drills"), "string"))
                {
                    // Duplicates are skipped before parsing, so repeated entries cannot add the
                    // same path twice.
                    if (!vistos.Add(elemento.Value)) continue;
                    var partes = elemento.Value.Split(SepDrill);
                    // Drills without a member part are ignored.
                    if (partes.Length < 3) continue;
                    var hijo = Campo(partes[0]);
                    if (hijo is null) continue;
                    List<string>? eje = null;
                    PivotExpansionDTO? expansion = null;
                    // Rows are checked before columns. A child that sits only on the filter axis
                    // has no expansion and is skipped.
                    if (layout.Filas.Contains(hijo, StringComparer.OrdinalIgnoreCase))
                    {
                        eje = layout.Filas;
                        expansion = layout.ExpansionFilas;
                    }
                    else if (layout.Columnas.Contains(hijo, StringComparer.OrdinalIgnoreCase))
                    {
                        eje = layout.Columnas;
                        expansion = layout.ExpansionColumnas;
                    }
                    if (eje is null || expansion is null) continue;
                    // Flattens the levels of every field on the axis, so level positions are
                    // counted across fields.
                    var niveles = eje.SelectMany(_esquema.NivelesDe).ToList();
                    int posicion = eje.FindIndex(c => string.Equals(c, hijo, StringComparison.OrdinalIgnoreCase));
                    // This is the depth of the parent level being expanded. For an axis [A with 1
                    // level, B with 2 levels, C] and child C, the result is 1 + 2 - 1 = 2. It is
                    // always less than niveles.Count because only fields before the child are
                    // counted.
                    int nivel = eje.Take(posicion).Sum(c => _esquema.NivelesDe(c).Count) - 1;
                    // A child in the first position has no parent level to expand, so the entry is
                    // skipped.
                    if (nivel < 0) continue;
                    // Each member gives its field from its first two segments and its value from
                    // its last segment. Members whose field does not resolve are dropped.
                    var miembros = partes[2].Split(SepMiembros, StringSplitOptions.RemoveEmptyEntries)
                        .Select(m => (campo: Campo(QuitarMiembro(m)), valor: UltimoSegmento(m)))
                        .Where(m => m.campo is not null)
                        .ToList();
                    // An empty member list means the whole level was expanded. The level is
                    // recorded once.
                    if (miembros.Count == 0)
                    {
                        if (!expansion.NivelesTodos.Contains(nivel))
                        {
                            expansion.NivelesTodos.Add(nivel);
                        }
                        continue;
                    }
                    // Builds one value per level from 0 to nivel. If any level has no member, the
                    // full path is abandoned.
                    List<string>? ruta = new List<string>();
                    for (int n = 0; n <= nivel; n++)
                    {
                        // When several members share a level's field, the first one is used.
                        var miembro = miembros.FirstOrDefault(x => string.Equals(x.campo, niveles[n], StringComparison.OrdinalIgnoreCase));
                        if (miembro.campo is null)
                        {
                            ruta = null;
                            break;
                        }
                        ruta.Add(miembro.valor);
                    }
                    // A complete path is stored as a route.
                    if (ruta is not null)
                    {
                        expansion.Rutas.Add(ruta);
                    }
                    else if (string.Equals(miembros[0].campo, niveles[nivel], StringComparison.OrdinalIgnoreCase))
                    {
                        // This runs only when the first member belongs to the expanded level
                        // itself. That member is then stored alone with its level, without a full
                        // path.
                        expansion.Miembros.Add(new PivotExpansionMiembroDTO { Nivel = nivel, Valor = miembros[0].valor });
                    }
                }
            }

            /// <summary>El id de campo de un nombre único "[columna].[nivel]...", o null si no existe.</summary>
            private string? Campo(string? unico)
            {
                // A name needs at least a column segment and a level segment. Otherwise it does
                // not resolve.
                var segmentos = Segmentos(unico);
                if (segmentos.Count < 2)
                {
                    return null;
                }
                var columna = segmentos[0];
                var nivel = segmentos[1];
                var campo = _esquema.Campo(columna);
                // Date columns resolve differently. A level named like the column means the whole
                // date field, and a known level name maps to that level's id, for example
                // "[Fecha].[Año]" gives the "Anio" level of Fecha.
                if (campo is { Tipo: CuboTipoCampo.SoloFecha })
                {
                    if (string.Equals(nivel, columna, StringComparison.OrdinalIgnoreCase))
                    {
                        return campo.Id;
                    }
                    if (NivelesFecha.TryGetValue(nivel, out var nivelFecha))
                    {
                        return CuboEsquema.IdNivel(campo.Columna, nivelFecha);
                    }
                }
                // Everything else, including an unknown level under a date column, resolves by the
                // level segment alone through the schema.
                return _esquema.Canonico(nivel);
            }

            private PivotMedidaDTO? Medida(string nombre)
            {
                // Record count is checked before the prefixes, because otherwise the "Cantidad "
                // prefix would read it as a count of a field named "Registros".
                if (string.Equals(nombre, "Cantidad Registros", StringComparison.OrdinalIgnoreCase))
                {
                    return new PivotMedidaDTO { Agregado = PivotAgregado.CantidadRegistros };
                }
                var prefijos = new (string prefijo, PivotAgregado agregado)[]
                {
                    ("Suma ", PivotAgregado.Suma), ("Max. ", PivotAgregado.Maximo), ("Min. ", PivotAgregado.Minimo),
                    ("Prom. ", PivotAgregado.Promedio), ("Media ", PivotAgregado.Mediana), ("Cantidad ", PivotAgregado.Cantidad),
                };
                // The first matching prefix decides the aggregate. The rest of the name is trimmed
                // and looked up, for example "Prom. Importe" averages the field that "Importe"
                // resolves to.
                foreach (var (prefijo, agregado) in prefijos)
                {
                    if (!nombre.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)) continue;
                    var campo = _esquema.Canonico(nombre.Substring(prefijo.Length).Trim());
                    if (campo is null)
                    {
                        return null;
                    }
                    var medida = new PivotMedidaDTO { Campo = campo, Agregado = agregado };
                    // The measure is returned only if the schema can resolve it.
                    return _esquema.Resolver(medida) is null ? null : medida;
                }
                return null;
            }

            private static string QuitarMiembro(string unico)
            {
                var segmentos = Segmentos(unico);
                // Keeps the field part of a member name. For example, "[Zona].[Zona].[Norte]"
                // becomes "[Zona].[Zona]", and names with fewer than two segments come back
                // unchanged.
                return segmentos.Count < 2 ? unico : $"[{segmentos[0]}].[{segmentos[1]}]";
            }

            private static string UltimoSegmento(string? unico)
            {
                var segmentos = Segmentos(unico);
                // With no bracketed segment, the raw text is returned, or an empty string for
                // null.
                return segmentos.Count > 0 ? segmentos[^1] : unico ?? string.Empty;
            }

            /// <summary>Los textos entre corchetes de un nombre único; "]]" es un corchete literal.</summary>
            private static List<string> Segmentos(string? unico)
            {
                var segmentos = new List<string>();
                // Null or empty input gives an empty list.
                if (string.IsNullOrEmpty(unico))
                {
                    return segmentos;
                }
                var actual = new StringBuilder();
                bool dentro = false;
                // Characters outside brackets, such as dots or '&', are skipped. A segment still
                // open at the end of the text is dropped.
                for (int i = 0; i < unico.Length; i++)
                {
                    char c = unico[i];
                    if (!dentro)
                    {
                        if (c == '[') dentro = true;
                    }
                    else if (c == ']')
                    {
                        // A doubled ']' inside a segment adds one literal ']' and skips the
                        // second. For example, "[a]]b].[c]" gives "a]b" and "c".
                        if (i + 1 < unico.Length && unico[i + 1] == ']')
                        {
                            actual.Append(']');
                            i++;
                        }
                        else
                        {
                            segmentos.Add(actual.ToString());
                            actual.Clear();
                            dentro = false;
                        }
                    }
                    else
                    {
                        actual.Append(c);
                    }
                }
                return segmentos;
            }

            /// <summary>
            /// Matches by local name, so XML namespaces are ignored. A null parent gives null,
            /// which lets lookups chain through missing sections.
            /// </summary>
            private static XElement? Hijo(XElement? e, string nombre)
                => e?.Elements().FirstOrDefault(x => x.Name.LocalName == nombre);

            /// <summary>
            /// A null parent gives an empty sequence instead of throwing, so foreach loops over
            /// missing sections do nothing.
            /// </summary>
            private static IEnumerable<XElement> Hijos(XElement? e, string nombre)
                => e?.Elements().Where(x => x.Name.LocalName == nombre) ?? Array.Empty<XElement>();

            /// <summary>
            /// The text of the first child with that name, or null if the child or its parent is
            /// missing.
            /// </summary>
            private static string? Texto(XElement? e, string nombre) => Hijo(e, nombre)?.Value;
        }
    }
}
