/*
 * Reconciles the stored configuration with the shape the code now expects. Aplicar rebuilds the
 * flat keys read from ConfiguracionViva into a tree and works on a deep copy of it: moves, new
 * factory defaults, per-company feature flags, class defaults and list pruning. It then compares
 * the leaves of both trees and writes only the differences. Each move and list it decides on is
 * saved through Marcar and read back on the next run through Aplicados, so the same decision is
 * not taken twice. AnotarVersion stamps the code version into a small JSON file in the folder.
 * Probar runs imports, Aplicar and encryption checks against a throwaway copy of the folder's JSON
 * files and writes a JSON report, returning 0 or 1.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SabioAPI.Services.Despliegue;
using JsonFormatting = Newtonsoft.Json.Formatting;

namespace SabioAPI.Services.Configuration;

/// <summary>
/// Pone la base al día con la forma actual del código después de una actualización.
///
/// <para>
/// La base se arma a partir de claves planas; el modelo del código puede traer claves nuevas, valores de fábrica
/// nuevos o mudanzas de una clave a otra. Este paso arma el árbol de la base, le aplica las mudanzas
/// (<see cref="Mudanza"/>) y los valores de fábrica, completa las secciones con los valores por defecto de sus
/// clases y graba en la base solo las hojas que cambiaron, con el origen <see cref="Origen"/>.
/// </para>
/// <para>
/// Lo que ya se aplicó queda anotado (<see cref="ConfiguracionViva.Aplicados"/>): una mudanza no se repite con el
/// mismo valor, y una lista que el entorno sacó no vuelve. La reconciliación toca solo la base; los archivos de la
/// carpeta quedan como están, y cada cambio queda en el historial de la configuración.
/// </para>
/// </summary>
public static class ConfiguracionAlDia
{
    /// <summary>Quién escribe lo que entra por este camino: el modelo del código, no alguien a mano.</summary>
    public const string Origen = "modelo";

    /// <summary>
    /// El archivo que declara a qué versión respondió la carpeta de configuración. No es parte de la
    /// configuración de la aplicación.
    /// </summary>
    public const string ArchivoVersion = "config-version.json";

    /// <summary>La marca, en la tabla de lo aplicado, de que ya se hizo la primera pasada sobre las listas del modelo.</summary>
    private const string MarcaListas = "listas";

    /// <summary>Hasta dónde sirve un número como posición de una lista al decidir si una sección nueva es lista.</summary>
    private const int MaxIndice = 1024;

    /// <summary>Lo que se corrige en la base para ponerla al día, y lo que resolvió cada cosa.</summary>
    public static ConfigAlDia Aplicar(ConfiguracionViva viva)
    {
        // Flat keys as stored. They become the "antes" tree, and at the end they are compared leaf
        // by leaf with the edited "despues" tree.
        Dictionary<string, string> leidos = viva.Leer();
        // Keys the store already holds as its own data; a leaf the model adds under one of these
        // keys is not loaded again. When this set is empty, the store counts as empty for
        // ListasDeFabrica, which then removes no list on its first pass.
        HashSet<string> datosPropios = viva.Datos().Select(v => v.Clave).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Marks saved by earlier runs, read-only here: "mudanza|origen|destino" maps to the hash
        // of the value moved, "lista|ruta" and MarcaListas to "1".
        Dictionary<string, string> aplicados = viva.Aplicados();
        // Marks produced by this run. They are saved through Marcar only after the data is
        // written, and only when there is at least one.
        Dictionary<string, string> marcas = new(StringComparer.OrdinalIgnoreCase);
        // Readable descriptions of the moves and default changes that acted, used in the result
        // and in the log line.
        List<string> mudanzasHechas = [];

        // Los datos de la base como árbol, cada sección en su forma del esquema.
        JObject antes = Arbol(leidos);
        // Every step below edits despues while antes keeps the stored state. Moves read their
        // source from antes and the final diff compares the two, so editing antes directly would
        // hide every change.
        JObject despues = (JObject)antes.DeepClone();

        // Moves run first, so the factory defaults, feature flags and class defaults that follow
        // all see the moved values.
        AplicarMudanzas(antes, despues, aplicados, marcas, mudanzasHechas);
        AplicarValoresDeFabrica(despues, mudanzasHechas);
        // Receives the same description list as the two steps above and works on the same despues
        // tree.
        MudanzasConfig.SacarMcpDeCodigo(despues, mudanzasHechas);

        // Cada empresa lleva todas las funciones, como booleanos.
        CompletarFunciones(despues);

        // Las secciones de la raíz (Settings) y la de SabioIA se completan con los valores por defecto de sus clases.
        despues = ConfigJson.Completar(despues, typeof(Comunes.Models.AppSettings));
        // A missing section, or one that is not an object, is replaced by an empty object. That
        // object is then completed, so the section ends up with the class defaults.
        JObject completa = ConfigJson.GetByPath(despues, "Settings:SabioIA") as JObject ?? [];
        // The completed object is written back at the same path, because Completar returns the
        // result instead of editing the tree in place.
        ConfigJson.SetByPath(despues, "Settings:SabioIA", ConfigJson.Completar(completa, typeof(SabioIA.ConfigModels.SabioIASettings)));

        // Las listas que trae el modelo y la base no tiene: se sacan las que el entorno dejó afuera.
        ListasDeFabrica(antes, despues, aplicados, marcas, viva.Carpeta, datosPropios.Count == 0);

        // Both trees are flattened to colon-separated keys with the text the host would read, so
        // the comparison works on strings.
        Dictionary<string, string> hojasAntes = Hojas(antes);
        Dictionary<string, string> hojasDespues = Hojas(despues);
        List<CambioConfig> cambios = [];
        List<string> agregadas = [];
        List<string> cambiadas = [];
        List<string> perdidas = [];

        // Each model leaf falls into one of three cases: new (absent from antes), changed
        // (different text) or equal. Equal leaves produce no write. Example: antes has Settings:X
        // = "1"; despues has Settings:X = "1" and Settings:Y = "True". Only Settings:Y is written,
        // as an addition.
        foreach ((string clave, string valor) in hojasDespues)
        {
            if (!hojasAntes.TryGetValue(clave, out string? valorActual))
            {
                // Falta: el modelo la trae y esta base no. Si la base ya la tiene entre sus datos, no se vuelve
                // a cargar.
                if (datosPropios.Contains(clave))
                {
                    // A key the store already owns is not added back from the model, even if the
                    // tree built from the store lacks it.
                    continue;
                }

                agregadas.Add(clave);
            }
            else
            {
                if (valorActual == valor)
                {
                    continue;
                }

                // A leaf present in both trees with different text is overwritten with the model's
                // text.
                cambiadas.Add(clave);
            }

            // Additions and changes are written the same way; the two lists only feed the counts,
            // the log and the test report.
            cambios.Add(new CambioConfig(clave, valor));
        }

        // Lo que quedaba en una lista que el modelo dejó más corta se borra de la base.
        foreach (string clave in hojasAntes.Keys.Where(c => !hojasDespues.ContainsKey(c) && EnListaAcortada(c, antes, despues)))
        {
            // A leaf missing from despues is deleted only when it sat under a list that became
            // shorter; any other missing leaf stays in the store. Example: antes has L:0, L:1 and
            // L:2 while despues has L:0 and L:1, so L:2 is written with a null value.
            perdidas.Add(clave);
            cambios.Add(new CambioConfig(clave, null));
        }

        // Grabar is called only when some leaf differs, with Origen as the source. Otherwise the
        // store's current version is reported, so a run with nothing to do writes no data.
        long version = cambios.Count > 0 ? viva.Grabar(cambios, null, Origen, null) : viva.Version();
        // Marks are saved even when no leaf changed. For example, a move whose destination already
        // had a value is still recorded so it is not tried again.
        if (marcas.Count > 0)
        {
            viva.Marcar(marcas);
        }

        // The result carries the four lists and the version; its HuboCambios decides whether
        // anything is logged.
        ConfigAlDia resultado = new(agregadas, cambiadas, mudanzasHechas, perdidas, version);
        if (resultado.HuboCambios)
        {
            // Lo que cambia solo tiene que quedar en los logs: cuál versión quedó en vigor, cuántos datos se
            // sumaron y se corrigieron, y cuáles mudanzas se hicieron. El detalle campo por campo queda en el
            // historial de la configuración.
            MyLogger.logger.Warning(
                "Configuración: la base se puso al día con el modelo (versión {Version}): {Agregadas} datos nuevos, {Cambiadas} cambiados por mudanzas ({Mudanzas}). El detalle está en el historial de la configuración.",
                version, agregadas.Count, cambiadas.Count + perdidas.Count,
                mudanzasHechas.Count == 0 ? "ninguna" : string.Join("; ", mudanzasHechas.Take(12)));
        }

        return resultado;
    }

    /// <summary>
    /// Lleva a config-version.json la versión del código, cuando la carpeta declara una anterior o el archivo
    /// falta. No toca nada cuando al código le falta la versión.
    /// </summary>
    public static void AnotarVersion(string carpeta)
    {
        // A null version means the code does not know its own version; the file is then left
        // untouched.
        Version? actual = VersionDelSistema.Numero;
        if (actual is null)
        {
            return;
        }

        try
        {
            // The file sits directly in the configuration folder, next to the application files.
            string ruta = Path.Combine(carpeta, ArchivoVersion);
            // A missing or unparsable file gives null. That leaves the declared version null, so
            // the file is written fresh.
            JObject? leido = ConfigJson.LeerSiParsea(ruta);

            // A Version field that is missing or cannot be interpreted counts as undeclared.
            Version? declarada = VersionDelSistema.Interpretar(leido?["Version"]?.ToString());
            // The stamp only moves forward. If the file declares 2.3.0, code at 2.2.0 or 2.3.0
            // leaves it alone, while code at 2.4.0 rewrites it.
            if (declarada is not null && actual <= declarada)
            {
                return;
            }

            // The date is written in UTC in the round-trip "O" format.
            JObject cuerpo = new()
            {
                ["Version"] = actual.ToString(),
                ["Fecha"] = DateTime.UtcNow.ToString("O"),
            };
            // Written as UTF-8 without BOM through AtomicConfigWriter.Reescribir.
            AtomicConfigWriter.Reescribir(ruta, ConfigJson.Utf8SinBom.GetBytes(cuerpo.ToString(JsonFormatting.Indented)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // La carpeta está en uso: la anotación se hace en el próximo arranque.
            MyLogger.logger.Warning(ex, "Configuración: no se pudo anotar la versión de la API en {Archivo}", ArchivoVersion);
        }
    }

    /// <summary>
    /// Prueba la puesta al día sobre una copia descartable de los archivos de configuración de la carpeta: importa
    /// los archivos, aplica el modelo dos veces, vuelve a importar y prueba el cifrado. Escribe el informe en JSON
    /// en <paramref name="reporte"/> y devuelve 0 si todo salió bien, 1 si no.
    /// </summary>
    public static int Probar(string carpeta, string reporte)
    {
        // A unique temporary folder per run, deleted in the finally block, so the real folder is
        // only read and two runs cannot collide.
        string copia = Path.Combine(Path.GetTempPath(), $"sabio-probar-config-{Guid.NewGuid():N}");
        Directory.CreateDirectory(copia);
        try
        {
            // Only the two application JSON files are copied. A file missing at the source is
            // simply absent in the copy, and the builder below loads it as optional.
            foreach (string archivo in Archivos)
            {
                string ruta = Path.Combine(carpeta, archivo);
                if (File.Exists(ruta))
                {
                    // Copies keep the same file names so the store and the builder find them under
                    // the names the application uses.
                    File.Copy(ruta, Path.Combine(copia, archivo));
                }
            }

            // La huella de cada archivo, para comprobar al final que la prueba no los tocó.
            Dictionary<string, string> huellas = Archivos.ToDictionary(a => a, a => HuellaDeArchivo(Path.Combine(copia, a)));

            // Los valores salen de los archivos de la copia, en el mismo orden en que los carga la aplicación.
            IConfigurationRoot origen = new ConfigurationBuilder()
                .SetBasePath(copia)
                .AddJsonFile("appsettings.json", optional: true)
                .AddJsonFile("sabioai-appsettings.json", optional: true)
                .Build();
            // Case-insensitive like configuration keys. A key flattened twice keeps the last
            // value.
            Dictionary<string, string> datos = new(StringComparer.OrdinalIgnoreCase);
            foreach ((string clave, string valor) in ConfiguracionVivaProvider.Aplanar(origen))
            {
                datos[clave] = valor;
            }

            // The store is created inside the copy folder; Asegurar runs before any read or
            // import.
            ConfiguracionViva viva = new(copia);
            viva.Asegurar();
            (JObject importacion, bool enOrden) = ProbarImportacion(viva, datos);
            // Snapshot taken after the import and before the first Aplicar; it is the baseline for
            // what Aplicar changed.
            Dictionary<string, string> antes = viva.Leer();
            // The first application is the one whose additions, moves and list keys are reported.
            ConfigAlDia quieto = Aplicar(viva);
            // State after the first application, compared with the baseline below.
            Dictionary<string, string> despues = viva.Leer();
            // A second application must find nothing to do; any change here marks the run as not
            // idempotent.
            ConfigAlDia rotacion = Aplicar(viva);
            // Importing the same file data again after Aplicar must also change nothing.
            ImportacionConfig completa = viva.Importar(datos, "archivo");
            // The copied files must be byte-identical to when they were copied. A file that was
            // never there hashes to the empty string on both sides and passes.
            bool intactos = Archivos.All(a => HuellaDeArchivo(Path.Combine(copia, a)) == huellas[a]);

            // Keys reported in DeListas are expected removals. Any other key that vanished between
            // the baseline and the later state is a loss and fails the run.
            HashSet<string> deListas = quieto.DeListas.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Sorted so the report is stable from run to run.
            JArray sueltas = new(antes.Keys.Where(c => !despues.ContainsKey(c) && !deListas.Contains(c)).OrderBy(c => c));
            // Values that changed are shown through Mostrar, which hides any key whose last
            // segment matches Sensible.
            JArray cambiadas = new(antes
                .Where(kv => despues.TryGetValue(kv.Key, out string? nuevo) && nuevo != kv.Value)
                .OrderBy(kv => kv.Key)
                .Select(kv => new JObject
                {
                    ["ruta"] = kv.Key,
                    ["antes"] = Mostrar(kv.Key, kv.Value),
                    ["despues"] = Mostrar(kv.Key, despues[kv.Key]),
                }));

            (JObject cifrado, bool cifradoOk) = ProbarCifrado(copia, despues);
            // Idempotence covers both the second Aplicar and the re-import.
            bool idempotente = !rotacion.HuboCambios && !completa.HuboCambios;
            // Every check must pass. The added and changed keys are only reported; they never fail
            // the run by themselves.
            bool ok = sueltas.Count == 0 && idempotente && intactos && enOrden && cifradoOk;

            JObject informe = new()
            {
                ["carpeta"] = carpeta,
                ["datos"] = datos.Count,
                ["agregadas"] = new JArray(quieto.Agregadas.OrderBy(c => c)),
                ["cambiadas"] = cambiadas,
                ["mudanzas"] = new JArray(quieto.Mudanzas),
                ["deListas"] = new JArray(quieto.DeListas.OrderBy(c => c)),
                ["perdidas"] = sueltas,
                ["idempotente"] = idempotente,
                ["archivosIntactos"] = intactos,
                ["importacion"] = importacion,
                ["cifrado"] = cifrado,
                ["ok"] = ok,
            };

            // The report is written only when every check ran; an exception skips it and
            // propagates after the cleanup below.
            File.WriteAllText(reporte, informe.ToString(JsonFormatting.Indented), ConfigJson.Utf8SinBom);
            // 0 and 1 serve as the process exit code for the test.
            return ok ? 0 : 1;
        }
        finally
        {
            // Las conexiones del pool de SQLite mantienen abierta la base de la copia: se sueltan antes de borrarla.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Removes the whole copy, including the store created inside it.
            Directory.Delete(copia, recursive: true);
        }
    }

    /// <summary>
    /// La importación de la carpeta: deja la base igual a los archivos, una segunda importación no cambia nada,
    /// un valor editado y uno que falta se toman, y un conjunto vacío o incompleto no borra.
    /// </summary>
    private static (JObject Informe, bool Ok) ProbarImportacion(ConfiguracionViva viva, Dictionary<string, string> datos)
    {
        // First import of the file data into the fresh store; its count of additions goes into the
        // report.
        ImportacionConfig inicial = viva.Importar(datos, "archivo");
        // After the first import, the store must hold exactly the file data.
        bool mismosDatos = AlDato(datos, viva.Leer());

        // The same data imported again must report no changes.
        ImportacionConfig reimportada = viva.Importar(datos, "archivo");

        // Un valor cambiado en los archivos y otro que ya no está: la importación toma el cambio y borra el que falta.
        string? editado = datos.Keys.FirstOrDefault(k => !ConfiguracionViva.EsSecreto(k));
        // Takes the first and last keys that are not secret as the edited and the removed one.
        // With a single non-secret key, only the edit is tested and borrado stays null.
        string? borrado = datos.Keys.LastOrDefault(k => !ConfiguracionViva.EsSecreto(k) && k != editado);
        // A separate copy, so datos stays equal to the files for the later checks.
        Dictionary<string, string> cargados = new(datos, StringComparer.OrdinalIgnoreCase);
        if (editado is not null)
        {
            // The suffix guarantees the new value differs from the stored one.
            cargados[editado] += "-editado";
        }

        if (borrado is not null)
        {
            cargados.Remove(borrado);
        }

        // This import must pick up the edit and delete the missing key.
        ImportacionConfig marca = viva.Importar(cargados, "archivo");
        Dictionary<string, string> tomados = viva.Leer();
        // Passes when the edited value was taken, the removed key is gone, and the import counted
        // exactly one change and one deletion, or zero for a test that had no such key.
        bool editadoSeToma = (editado is null || tomados.GetValueOrDefault(editado) == cargados[editado])
            && (borrado is null || !tomados.ContainsKey(borrado))
            && marca.Cambiados == (editado is null ? 0 : 1) && marca.Borrados == (borrado is null ? 0 : 1);

        // Un conjunto vacío, aun dado por los archivos, no borra nada; tampoco uno de un solo dato cuando la
        // carpeta trae muchos.
        viva.Importar(datos, "archivo");
        // The full data was restored just before. An empty set, given with the two file names as
        // its source, must delete nothing.
        ImportacionConfig vacio = viva.Importar([], "archivo", null, Archivos);
        // A set holding only the first key of the data.
        ImportacionConfig incompleto = viva.Importar(datos.Take(1), "archivo");
        // The one-key check counts only when the files carry at least 40 keys. With fewer, only
        // the empty import is checked.
        bool noBorra = vacio.Borrados == 0
            && (datos.Count < 40 || (incompleto.Borrados == 0 && AlDato(datos, viva.Leer())));

        // A final full import leaves the store equal to the files for the rest of Probar, and ok
        // also requires that.
        viva.Importar(datos, "archivo");
        bool ok = mismosDatos && !reimportada.HuboCambios && editadoSeToma && noBorra
            && AlDato(datos, viva.Leer());

        // The report keeps the same check names for each test so its fields can be compared
        // between runs.
        JObject informe = new()
        {
            ["importados"] = inicial.Agregados,
            ["igualesALosArchivos"] = mismosDatos,
            ["segundaSinCambios"] = !reimportada.HuboCambios,
            ["edicionYBorradoDelArchivo"] = editadoSeToma,
            ["archivoQueFaltaNoBorra"] = noBorra,
            ["ok"] = ok,
        };

        return (informe, ok);
    }

    /// <summary>Si lo leído de la base es exactamente lo de los datos: los mismos valores y ninguna clave de más.</summary>
    private static bool AlDato(IReadOnlyDictionary<string, string> datos, IReadOnlyDictionary<string, string> leidos)
        => datos.All(kv => leidos.TryGetValue(kv.Key, out string? nuevo) && nuevo == kv.Value)
            && leidos.Keys.All(datos.ContainsKey);

    /// <summary>
    /// El cifrado con la llave de la carpeta, descartable como el de la base: los secretos se leen de vuelta en
    /// claro, sin llave no se leen, con una llave nueva y la anterior siguen legibles y ya no con la anterior sola,
    /// y aplicar el modelo sin llave no pisa valores.
    /// </summary>
    private static (JObject Informe, bool Ok) ProbarCifrado(string copia, Dictionary<string, string> datos)
    {
        // Counts secrets that have a non-empty value; these are the keys expected to be unreadable
        // without a key.
        int secretos = datos.Count(kv => ConfiguracionViva.EsSecreto(kv.Key) && kv.Value is { Length: > 0 });

        // A store opened on the same copy with a test key. After Asegurar, every value must read
        // back unchanged.
        ConfiguracionViva cifrada = new(copia, llaveConfigurada: "llave-de-prueba-de-la-configuracion");
        cifrada.Asegurar();
        bool cifrar = AlDato(datos, cifrada.Leer());

        // Opened without any key: each secret should be missing, so ocultos must equal secretos.
        Dictionary<string, string> sinLlave = new ConfiguracionViva(copia).Leer();
        int ocultos = datos.Count(kv => !sinLlave.ContainsKey(kv.Key));

        // Key change: the new key is configured, with the previous one given as the former key.
        ConfiguracionViva otra = new(copia, llaveConfigurada: "otra-llave-de-prueba", llaveAnterior: "llave-de-prueba-de-la-configuracion");
        otra.Asegurar();
        // With only the old key after the change, exactly the secrets should be unreadable again.
        Dictionary<string, string> conLaVieja = new ConfiguracionViva(copia, llaveConfigurada: "llave-de-prueba-de-la-configuracion").Leer();
        bool legiblesCruzados = AlDato(datos, otra.Leer()) && datos.Count(kv => !conLaVieja.ContainsKey(kv.Key)) == secretos;
        // Aplicar through a store without a key must find nothing to change, and the values must
        // still read the same with the new key.
        bool sinLlaveNoPisa = !Aplicar(new ConfiguracionViva(copia)).HuboCambios && AlDato(datos, otra.Leer());
        bool ok = cifrar && ocultos == secretos && legiblesCruzados && sinLlaveNoPisa;

        JObject informe = new()
        {
            ["secretos"] = secretos,
            ["cifradosSeLeenIgual"] = cifrar,
            ["ocultosSinLlave"] = ocultos,
            ["cambioDeLlave"] = legiblesCruzados,
            ["sinLlaveNoPisa"] = sinLlaveNoPisa,
            ["ok"] = ok,
        };

        return (informe, ok);
    }

    /// <summary>
    /// Lleva cada mudanza declarada en el código a la base. Una mudanza se aplica cuando el origen está en la base
    /// y no se hizo ya con ese mismo valor; lo que ya está en el destino no se pisa.
    /// </summary>
    private static void AplicarMudanzas(
        JObject antes,
        JObject despues,
        IReadOnlyDictionary<string, string> aplicados,
        Dictionary<string, string> marcas,
        List<string> descripciones)
    {
        // The fixed moves, plus moves that MudanzasConfig builds from the companies found in
        // antes.
        foreach (Mudanza mudanza in MudanzasConfig.Todas.Concat(MudanzasConfig.ClavesAnthropicDeEmpresas(antes)))
        {
            // The source is read from antes, so a value written by an earlier move in this loop
            // never feeds another move.
            JToken? valor = ConfigJson.GetByPath(antes, mudanza.Origen);
            if (valor is null)
            {
                continue;
            }

            // One mark per source and destination pair, for example "mudanza|A:X|B:Y".
            string marca = "mudanza|" + mudanza.Origen + "|" + mudanza.Destino;
            // Hash of the compact JSON of the source value. If the source value changes, the hash
            // differs and the move runs again.
            string huella = Huella(valor.ToString(JsonFormatting.None));
            // Example: a move already done with "abc" is skipped while the source still says
            // "abc". If the source becomes "abd", the move is tried again.
            if (aplicados.GetValueOrDefault(marca) == huella)
            {
                // Ya se hizo con este valor: una clave que se deja a propósito, después de la mudanza, no se
                // vuelve a cargar arriba.
                continue;
            }

            // Se anota siempre, aplique o no, para no reintentarlo: si la base ya llevaba el destino, la
            // mudanza hecha a mano no se toca.
            marcas[marca] = huella;

            // Copiar copies a non-empty value only into an empty destination. AliasEnLista reads a
            // string of aliases and sets each company's flag. GlobalEnCadaEmpresa spreads a global
            // false to every company, while a global true sets nothing. PresenteEnCadaEmpresa sets
            // true wherever the company has no boolean yet. Any other conversion changes nothing.
            bool cambio = mudanza.Conversion switch
            {
                ConversionMudanza.Copiar => !Vacio(valor) && CopiarSiVacio(despues, mudanza.Destino, valor),
                ConversionMudanza.AliasEnLista => valor is JValue { Type: JTokenType.String } cadena
                    && RepartirLista(despues, mudanza.Destino, cadena.Value<string>()!),
                ConversionMudanza.GlobalEnCadaEmpresa => valor is JValue { Type: JTokenType.Boolean } global
                    && Repartir(despues, mudanza.Destino, (_, _) => !global.Value<bool>() ? false : null),
                ConversionMudanza.PresenteEnCadaEmpresa => valor.Type != JTokenType.Null
                    && Repartir(despues, mudanza.Destino, (_, actual) => actual is not JValue { Type: JTokenType.Boolean } ? true : null),
                _ => false,
            };

            // Only a move that changed despues is described, though every one reached here was
            // marked above.
            if (cambio)
            {
                descripciones.Add(mudanza.Origen + " -> " + mudanza.Destino);
            }
        }
    }

    /// <summary>
    /// Cambia un valor de fábrica viejo por el nuevo que trae el código, solo donde la base sigue teniendo el
    /// viejo (y, si se indica, donde falta la clave que lo condiciona).
    /// </summary>
    private static void AplicarValoresDeFabrica(JObject config, List<string> descripciones)
    {
        // Runs on despues after the moves, so a moved value equal to an old default is also
        // replaced.
        foreach (ValorDeFabrica defecto in MudanzasConfig.ValoresDeFabrica)
        {
            // When the conditioning key is found in the tree, this default is left alone.
            if (defecto.SoloSiFalta is not null && ConfigJson.GetByPath(config, defecto.SoloSiFalta) is not null)
            {
                continue;
            }

            JToken? actual = ConfigJson.GetByPath(config, defecto.Ruta);
            // Compared through Igual, so a stored "30" matches a coded 30. A value someone set to
            // anything else is kept.
            if (actual is null || !Igual(actual, defecto.Viejo))
            {
                continue;
            }

            // A deep clone, so the tree never shares a token with MudanzasConfig.
            ConfigJson.SetByPath(config, defecto.Ruta, defecto.Nuevo.DeepClone());
            descripciones.Add(defecto.Ruta + ": " + defecto.Viejo.ToString(JsonFormatting.None) + " -> " + defecto.Nuevo.ToString(JsonFormatting.None) + " (valor de fábrica nuevo)");
        }
    }

    /// <summary>Pone el valor solo donde el destino está vacío: lo que ya cargó el entorno manda.</summary>
    private static bool CopiarSiVacio(JObject destino, string ruta, JToken valor)
    {
        // A null token, an empty string, an empty list or an empty object all count as empty,
        // following Vacio.
        if (!Vacio(ConfigJson.GetByPath(destino, ruta)))
        {
            return false;
        }

        // The source value is cloned so antes and despues never share a token.
        ConfigJson.SetByPath(destino, ruta, valor.DeepClone());
        return true;
    }

    /// <summary>
    /// Marca en cada empresa del patrón si su alias está en la lista, salvo en las que ya tienen un booleano
    /// (o un texto que se lee como booleano).
    /// </summary>
    private static bool RepartirLista(JObject destino, string patron, string lista)
        => Repartir(destino, patron, (alias, actual) =>
            actual is not JValue { Type: JTokenType.Boolean }
            && !(actual is JValue { Type: JTokenType.String } texto && bool.TryParse(texto.Value<string>(), out _))
                ? EstaEnLista(lista, alias) : null);

    /// <summary>
    /// Recorre cada elemento de la sección que cumpla el patrón —partido en el primer '*'— y deja el valor que
    /// diga la función, sin tocar los que ya lo tienen puesto.
    /// </summary>
    private static bool Repartir(JObject destino, string patron, Func<string, JToken?, bool?> valor)
    {
        // The pattern is split at its first '*'. For example, "A:B:*:C:D" gives the section "A:B"
        // and the path "C:D" inside each element, once the colons next to the star are trimmed.
        string[] partes = patron.Split('*', 2);
        // No '*', or no object at the prefix, means there is nothing to spread over.
        if (partes.Length != 2 || ConfigJson.GetByPath(destino, partes[0].TrimEnd(':')) is not JObject seccion)
        {
            return false;
        }

        string columna = partes[1].TrimStart(':');
        bool cambio = false;
        // ToList copies the properties before any element is edited.
        foreach (JProperty propiedad in seccion.Properties().ToList())
        {
            // Elements that are not objects have no place for the value and are skipped.
            if (propiedad.Value is not JObject empresa)
            {
                continue;
            }

            // The current value is read before calling the callback, so the callback can keep what
            // is already set.
            JToken? actual = ConfigJson.GetByPath(empresa, columna);
            // The callback returns null for "leave as is". A value is written only when the
            // current one is not already that same boolean, so a repeat run reports no change.
            if (valor(propiedad.Name, actual) is bool nuevo && (actual is not JValue { Type: JTokenType.Boolean } previo || previo.Value<bool>() != nuevo))
            {
                ConfigJson.SetByPath(empresa, columna, new JValue(nuevo));
                cambio = true;
            }
        }

        return cambio;
    }

    /// <summary>Si el alias está en la lista separada por comas o punto y coma; una lista vacía los incluye a todos.</summary>
    private static bool EstaEnLista(string lista, string alias)
    {
        // Example: "a; b ,c" gives a, b and c, and " B " matches b because case is ignored. A list
        // of only separators or blanks gives no names, which includes every company.
        string[] nombres = (lista ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return nombres.Length == 0 || nombres.Contains(alias.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Da a cada empresa la sección de funciones, si no la tiene, con cada función como booleano: la que falta
    /// queda apagada, y un texto que se lee como booleano se pasa a booleano.
    /// </summary>
    private static void CompletarFunciones(JObject config)
    {
        if (ConfigJson.GetByPath(config, "Settings:Empresas") is not JObject empresas)
        {
            return;
        }

        foreach (JProperty empresa in empresas.Properties())
        {
            if (empresa.Value is not JObject cuerpo)
            {
                continue;
            }

            // A missing Funciones entry, or one that is not an object, is replaced by an empty
            // object.
            if (cuerpo["Funciones"] is not JObject funciones)
            {
                cuerpo["Funciones"] = funciones = [];
            }

            // Only the fixed names in FuncionesPorEmpresa are completed; other entries in
            // Funciones are left as they are.
            foreach (string funcion in FuncionesPorEmpresa)
            {
                // Existing booleans are kept. "true" in any case becomes true, while "false", any
                // other text, numbers and missing entries become false.
                if (funciones[funcion] is not JValue { Type: JTokenType.Boolean })
                {
                    funciones[funcion] = funciones[funcion] is JValue { Type: JTokenType.String } texto
                        && bool.TryParse(texto.Value<string>(), out bool encendida) && encendida;
                }
            }
        }
    }

    /// <summary>
    /// Las listas con datos que trae el modelo y la base no tiene: se sacan si ya estaban anotadas —el entorno
    /// las sacó— o, en la primera pasada sobre una base ya cargada, si el archivo de configuración no las trae.
    /// Cada lista queda anotada para las corridas siguientes.
    /// </summary>
    private static void ListasDeFabrica(
        JObject antes,
        JObject despues,
        IReadOnlyDictionary<string, string> aplicados,
        Dictionary<string, string> marcas,
        string carpeta,
        bool baseVacia)
    {
        // With no MarcaListas mark, no earlier run has passed over the model lists.
        bool primeraVez = !aplicados.ContainsKey(MarcaListas);

        // Se lee cada archivo una sola vez por corrida.
        Dictionary<string, JObject?> json = [];

        // Si el archivo que carga la ruta no la trae, o la trae en nulo.
        bool FaltaEnElArchivo(string ruta)
        {
            // ConfiguracionEsquema.ArchivoDe gives the file that loads this path; the cache parses
            // each file at most once per run.
            string archivo = ConfiguracionEsquema.ArchivoDe(ruta);
            if (!json.TryGetValue(archivo, out JObject? raiz))
            {
                json[archivo] = raiz = ConfigJson.LeerSiParsea(Path.Combine(carpeta, archivo));
            }

            // A file that cannot be read gives false, so an unreadable file never counts as
            // lacking the path.
            return raiz is not null && Navegar(raiz, ruta) is null or JValue { Type: JTokenType.Null };
        }

        // Copied to an array because lists are removed while iterating. Empty lists are never
        // candidates.
        JArray[] listas = [.. despues.Descendants().OfType<JArray>().Where(l => l.Count > 0)];
        foreach (JArray lista in listas)
        {
            // A list nested inside another list is skipped; it is handled as part of its outer
            // list.
            if (lista.Ancestors().OfType<JArray>().Any())
            {
                // Una lista dentro de otra queda con la forma del modelo donde esté.
                continue;
            }

            string ruta = Ruta(lista);
            // One mark per list path, for example "lista|Settings:X".
            string marca = "lista|" + ruta;
            bool reordenada = aplicados.ContainsKey(marca);
            // A model list absent from antes is removed in two cases: its mark exists from an
            // earlier run, or this is the first pass over a non-empty store and the file for its
            // path neither lacks it nor holds null there. Otherwise the list stays and its leaves
            // are written as additions.
            if (Navegar(antes, ruta) is null && (reordenada || primeraVez && !baseVacia && !FaltaEnElArchivo(ruta)))
            {
                // The parent of a list that is not nested is its JProperty, so the whole key
                // leaves the tree.
                lista.Parent!.Remove();
            }

            // Every list not yet marked gets its mark, whether removed or kept. On later runs a
            // list that is still absent from the store is removed, and a list that was written is
            // found in antes and left alone.
            if (!reordenada)
            {
                marcas[marca] = "1";
            }
        }

        if (primeraVez)
        {
            // Set after the loop, so the first-pass rule applies to every list of this run.
            marcas[MarcaListas] = "1";
        }
    }

    /// <summary>Rearma las claves planas como el árbol de un documento, con cada sección en su forma del esquema.</summary>
    private static JObject Arbol(IReadOnlyDictionary<string, string> datos)
    {
        JObject raiz = [];
        Dictionary<string, string> nombres = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, bool?> listas = new(StringComparer.OrdinalIgnoreCase);
        // Sorted case-insensitively, so a section's keys arrive together. The first spelling met
        // either reuses an existing property or fixes the name through Nombre.
        foreach ((string clave, string? valor) in datos.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Null values are skipped and never become nodes.
            if (valor is not null)
            {
                // Poner returns false when the key hits a section already built under that name;
                // that key is then left out of the tree.
                Poner(raiz, clave, Tipado(clave, valor), nombres, listas);
            }
        }

        return raiz;
    }

    /// <summary>
    /// Schema keys are typed by ConfiguracionEsquema.Tipar. Other keys become booleans only for the
    /// exact texts "True" and "False", so a lower-case "true" stays a string.
    /// </summary>
    private static JToken Tipado(string clave, string valor)
        => ConfiguracionEsquema.Describir(clave).EnEsquema
            ? ConfiguracionEsquema.Tipar(clave, valor, null)
            : valor == bool.TrueString || valor == bool.FalseString ? new JValue(valor == bool.TrueString) : new JValue(valor);

    /// <summary>
    /// Pone una clave bajo su lugar del esquema, creando las secciones que faltan con la forma que corresponde:
    /// una lista donde el esquema espera una colección o sigue un índice, un objeto en los demás casos.
    /// </summary>
    /// <returns>Si la clave entró; en falso hay algo bajo su ruta que no se toca.</returns>
    private static bool Poner(JObject raiz, string clave, JToken valor, Dictionary<string, string> nombres, Dictionary<string, bool?> listas)
    {
        // For example, "A:0:B" gives three segments: an object property, a list position and
        // another property.
        string[] tramos = clave.Split(':');
        JToken cursor = raiz;
        // The path built so far is the key for the caches in Nombre and EsLista.
        string ruta = string.Empty;
        for (int i = 0; i < tramos.Length; i++)
        {
            bool final = i == tramos.Length - 1;
            ruta = ruta.Length == 0 ? tramos[i] : ruta + ":" + tramos[i];

            switch (cursor)
            {
                case JObject objeto:
                    // An existing property is reused with its own spelling, ignoring case;
                    // otherwise Nombre picks the spelling.
                    string? real = objeto.Property(tramos[i], StringComparison.OrdinalIgnoreCase)?.Name ?? Nombre(ruta, tramos[i], nombres);
                    JToken? siguiente = objeto[real];
                    if (final)
                    {
                        // A leaf never overwrites a section already built under the same name.
                        if (siguiente is JObject or JArray)
                        {
                            return false;
                        }

                        objeto[real] = valor;
                        return true;
                    }

                    // A scalar in the way of a deeper key is replaced by a new section, so "A" = 1
                    // followed by "A:B" = 2 leaves only the section.
                    if (siguiente is not (JObject or JArray))
                    {
                        // Whether the new section is a list or an object is decided by EsLista
                        // from the path and the next segment.
                        objeto[real] = siguiente = EsLista(ruta, tramos[i + 1], listas) ? new JArray() : new JObject();
                    }

                    cursor = siguiente;
                    break;

                // A segment counts as a position only if it is a plain non-negative integer below
                // 8192. Gaps are filled with nulls, so writing L:3 into an empty list leaves nulls
                // at 0 to 2, and Texto later skips them.
                case JArray lista when int.TryParse(tramos[i], NumberStyles.None, CultureInfo.InvariantCulture, out int posicion) && posicion < 8192:
                    while (lista.Count <= posicion)
                    {
                        lista.Add(JValue.CreateNull());
                    }

                    siguiente = lista[posicion];
                    if (final)
                    {
                        if (siguiente is JObject or JArray)
                        {
                            return false;
                        }

                        lista[posicion] = valor;
                        return true;
                    }

                    if (siguiente is not (JObject or JArray))
                    {
                        lista[posicion] = siguiente = EsLista(ruta, tramos[i + 1], listas) ? new JArray() : new JObject();
                    }

                    cursor = siguiente;
                    break;

                // Any other cursor, or a segment under a list that is not a valid position, drops
                // the key.
                default:
                    return false;
            }
        }

        return false;
    }

    /// <summary>
    /// El nombre de una sección de la base según el código: el nombre JSON de la propiedad del esquema, o el
    /// tramo de la clave —las secciones fuera del esquema se quedan como las escribió su dueño—.
    /// </summary>
    private static string Nombre(string ruta, string tramo, Dictionary<string, string> nombres)
    {
        // The cache is keyed by full path, so each path resolves its name once per tree.
        if (nombres.TryGetValue(ruta, out string? nombre))
        {
            return nombre;
        }

        (PropertyInfo? propiedad, Type? _) = ConfiguracionEsquema.Resolver(ruta);
        // The schema's JSON name is used only when it matches the segment ignoring case, so only
        // the casing can change; "empresas" under a property named "Empresas" becomes "Empresas".
        // For the fixed section path the name is that path's last segment; outside the schema the
        // segment stays as written.
        return nombres[ruta] = propiedad is not null && string.Equals(ConfigJson.NombreJson(propiedad), tramo, StringComparison.OrdinalIgnoreCase)
            ? ConfigJson.NombreJson(propiedad)
            : ruta.Equals("Settings:SabioIA", StringComparison.OrdinalIgnoreCase) ? "Settings:SabioIA".Split(':')[^1] : tramo;
    }

    /// <summary>
    /// Si una sección es lista —una colección del esquema, o, fuera del esquema, si la clave que sigue es un
    /// índice— hay que saberlo antes de crearla.
    /// </summary>
    private static bool EsLista(string ruta, string siguiente, Dictionary<string, bool?> listas)
    {
        // The cache stores null for paths outside the schema, so the schema lookup happens once
        // per path.
        if (!listas.TryGetValue(ruta, out bool? lista))
        {
            Type? tipo = ConfiguracionEsquema.Resolver(ruta).Tipo;
            // Nullable types are unwrapped before asking whether the type is a collection.
            listas[ruta] = lista = tipo is null ? null : ConfigJson.EsLista(Nullable.GetUnderlyingType(tipo) ?? tipo);
        }

        // The schema decides when it knows the path. Otherwise the next segment decides: "0" to
        // "1023" make a list, while "1024" or "x" make an object.
        return lista ?? (int.TryParse(siguiente, NumberStyles.None, CultureInfo.InvariantCulture, out int posicion) && posicion < MaxIndice);
    }

    /// <summary>
    /// Las hojas del árbol como claves planas, con el texto que leería el host. Una lista vacía queda como hoja
    /// con texto vacío.
    /// </summary>
    private static Dictionary<string, string> Hojas(JObject raiz)
    {
        // Case-insensitive, like the store keys they are compared with.
        Dictionary<string, string> hojas = new(StringComparer.OrdinalIgnoreCase);
        Recorrer(raiz, string.Empty);
        return hojas;

        void Recorrer(JToken token, string ruta)
        {
            switch (token)
            {
                case JObject objeto:
                    foreach (JProperty propiedad in objeto.Properties())
                    {
                        Recorrer(propiedad.Value, ConfigJson.JoinRuta(ruta, propiedad.Name));
                    }

                    break;

                // An empty list still yields a leaf with empty text, so a list emptied in the
                // model shows up as a change.
                case JArray vacia when vacia.Count == 0:
                    hojas[ruta] = string.Empty;
                    break;

                case JArray lista:
                    for (int i = 0; i < lista.Count; i++)
                    {
                        // Positions use the invariant culture, matching the segments Poner parses.
                        Recorrer(lista[i], ConfigJson.JoinRuta(ruta, i.ToString(CultureInfo.InvariantCulture)));
                    }

                    break;

                case JValue valor:
                    // Null scalars give no leaf, so the null padding from Poner never reaches the
                    // store.
                    string? texto = Texto(valor);
                    if (texto is not null)
                    {
                        hojas[ruta] = texto;
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// El valor de un escalar como lo leería el host: el booleano en su forma de texto, la cadena sin sus
    /// comillas y lo demás como JSON sin formatear, sin comillas. Un nulo no es una hoja.
    /// </summary>
    private static string? Texto(JValue valor)
    {
        switch (valor.Type)
        {
            case JTokenType.Null:
            case JTokenType.Undefined:
                return null;
            case JTokenType.String:
                return valor.Value<string>();
            case JTokenType.Boolean:
                return valor.Value<bool>() ? bool.TrueString : bool.FalseString;
            default:
                // Numbers and other scalars are written as compact JSON. Dates and similar tokens
                // come out as quoted strings, so they are unquoted again with date parsing turned
                // off.
                string texto = valor.ToString(JsonFormatting.None);
                return texto.StartsWith('"')
                    ? JsonConvert.DeserializeObject<string>(texto, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })
                    : texto;
        }
    }

    /// <summary>Si dos valores, uno el del código y otro el que trae la base, dicen lo mismo — entre un número y una cadena hay igualdad.</summary>
    private static bool Igual(JToken a, JToken b) => (a, b) switch
    {
        (JValue i, JValue j) => Texto(i) == Texto(j),
        (JArray i, JArray j) => i.Count == j.Count && i.Zip(j).All(par => Igual(par.First, par.Second)),
        _ => JToken.DeepEquals(a, b),
    };

    /// <summary>Si la clave cae bajo una lista que en el modelo quedó más corta que en la base.</summary>
    private static bool EnListaAcortada(string clave, JObject antes, JObject despues)
    {
        // Walks both trees in step along the key.
        JToken? a = antes, b = despues;
        foreach (string tramo in clave.Split(':'))
        {
            // Checked before stepping into each segment, so any shortened list along the path
            // counts. For example, key L:2:X where L had 3 elements before and 2 after.
            if (a is JArray listaVieja && b is JArray listaNueva && listaNueva.Count < listaVieja.Count)
            {
                return true;
            }

            // Once a side has no node, it stays null for the rest of the key.
            a = a is null ? null : Hijo(a, tramo);
            b = b is null ? null : Hijo(b, tramo);
        }

        return false;
    }

    /// <summary>Baja por una ruta a través de los objetos anidados y las listas por su posición.</summary>
    private static JToken? Navegar(JToken raiz, string ruta)
    {
        JToken? cursor = raiz;
        foreach (string tramo in ruta.Split(':'))
        {
            // A segment that finds nothing makes the whole result null.
            cursor = cursor is null ? null : Hijo(cursor, tramo);
        }

        return cursor;
    }

    /// <summary>El nodo de un tramo de ruta: la propiedad sin mayúsculas o minúsculas, o el índice de una lista.</summary>
    private static JToken? Hijo(JToken nodo, string tramo) => nodo switch
    {
        JObject objeto => objeto.Property(tramo, StringComparison.OrdinalIgnoreCase)?.Value,
        JArray lista when int.TryParse(tramo, NumberStyles.None, CultureInfo.InvariantCulture, out int indice) && indice < lista.Count => lista[indice],
        _ => null,
    };

    /// <summary>La ruta de un nodo dentro del árbol: tramos unidos por dos puntos.</summary>
    private static string Ruta(JToken nodo)
    {
        List<string> tramos = [];
        // Walks up to the root. JProperty parents add their name and array parents add the index;
        // object parents add nothing, because their name comes from the JProperty above them.
        for (JToken? cursor = nodo; cursor.Parent is not null; cursor = cursor.Parent)
        {
            if (cursor.Parent is JProperty propiedad)
            {
                tramos.Add(propiedad.Name);
            }
            else if (cursor.Parent is JArray lista)
            {
                tramos.Add(lista.IndexOf(cursor).ToString(CultureInfo.InvariantCulture));
            }
        }

        // Segments were collected from leaf to root, so they are reversed before joining.
        tramos.Reverse();
        return string.Join(':', tramos);
    }

    /// <summary>Si el valor no dice nada: nulo, vacío o sin elementos.</summary>
    private static bool Vacio(JToken? valor) => valor switch
    {
        null => true,
        JValue { Type: JTokenType.Null } => true,
        JValue cadena when cadena.Type == JTokenType.String => string.IsNullOrEmpty(cadena.Value<string>()),
        JArray lista => lista.Count == 0,
        JObject objeto => !objeto.HasValues,
        _ => false,
    };

    /// <summary>
    /// The two files the test copies and hashes, and the source list given to the empty import.
    /// </summary>
    private static readonly string[] Archivos = ["appsettings.json", "sabioai-appsettings.json"];

    /// <summary>Las claves cuyo valor no se muestra en el informe.</summary>
    private static readonly Regex Sensible = new("key|secret|token|pass|llave|kek|clave|connectionstring", RegexOptions.IgnoreCase);

    /// <summary>Las funciones que lleva cada empresa.</summary>
    private static readonly string[] FuncionesPorEmpresa = ["Agenda", "AgendaMail", "Planner", "Grabaciones", "Transcribir", "AnalizarReuniones", "Selrovik", "ConsolaSql", "Tableros", "Playground", "BuhoPicking", "WhatsAppIA"];

    /// <summary>El valor que se ve en los informes: las claves sensibles muestran <c>***</c>.</summary>
    private static JToken? Mostrar(string ruta, string? valor)
        => Sensible.IsMatch(ruta.Split(':')[^1]) ? "***" : valor;

    /// <summary>La huella con la que se marca una mudanza ya hecha con un valor: si el valor cambia, se hace de nuevo.</summary>
    private static string Huella(string texto) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)));

    /// <summary>Lo mismo sobre el contenido de un archivo: con ella la prueba comprueba que no tocó los archivos.</summary>
    private static string HuellaDeArchivo(string ruta)
        => File.Exists(ruta) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(ruta))) : string.Empty;
}
