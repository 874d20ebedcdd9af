using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Comunes.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.Services.Configuration;
using SabioAPI.Services.Playground.Fabrica;
using QuataTia.DTOs;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground
{
    public sealed partial class PlaygroundService(
        IAppSettingsService appSettings,
        IConfiguration configuracion,
        IConfiguracionEmpresasService empresas,
        ISabioDbContextFactory dbFactory,
        PlaygroundEnVivo enVivo,
        PlaygroundTrabajos trabajos,
        PlaygroundEstructura estructura,
        IServiceScopeFactory scopes) : ServiceErrorBase, IPlaygroundService
    {
private readonly PlaygroundTrabajos _trabajos = trabajos;
private readonly PlaygroundEstructura _estructura = estructura;
private readonly IServiceScopeFactory _scopes = scopes;
private readonly PlaygroundEnVivo _enVivo = enVivo;

private const string PrefijoBase = "PLAY_";
private const int MaxAlias = 10;
private const string RubroDesdeCliente = "Desde un cliente";
private const string ArchivoAplicadoDirecto = "aplicado-directo.jsonl";
public const string LoginCliente = "demo";
private const string LetrasClave = "abcdefghjkmnpqrstuvwxyz";
private const int MaxFlujos = 60;
private const int MaxSueltos = 30;
private const string RellenoCuenta = "Cuenta demo";
private const string RellenoVendedor = "Vendedor demo";
private const string RellenoCliente = "Cliente Demo ";
private const string RellenoProveedor = "Proveedor Demo ";
private const string RellenoVendedorModelo = "Vendedor Demo ";
private const string RellenoArticulo = "Artículo demo";
public const string PulirNombres = "nombres";
public const string PulirPrecios = "precios";
public const string PulirClaves = "claves";
private const int TopeConteo = 10000;
private const int MuestraStockTienda = 300;
private const int LoteStock = 150;
private const int EjemplosRepetidos = 3;
private const string ArregloFotos = "sólo si el usuario pide fotos: playground_datos con fuente fotos (bancos libres; no inventa artículos ni clientes)";
private const int ArticulosSuficientes = 20;
internal const string MailVendedorDemo = "demo.vendedor@melvaza.test";
// Lo que sigue al alias en el mail del vendedor de la demo: el login lo busca por el comienzo (MailVendedorDemo).
private const string MailVendedorDemoCola = "";
// La fecha de la clave del vendedor de la demo: la de hoy, cuando se le pone; vence como cualquier otra.
private static DateTime ACTIVO_DEMO => DateTime.Today;
// El celular del cliente de la demo.
private const string TelefonoDemo = "1100000000";
private const short UsuarioWebVendedores = -100;
internal const string ClaveDemo = "Demo.2026";

/// <summary>Una clave nueva para el acceso del cliente: ocho letras de <see cref="LetrasClave"/> (sin las que se confunden), al azar.</summary>
private static string ClaveNueva() =>
    string.Concat(Enumerable.Range(0, 8).Select(_ => LetrasClave[System.Security.Cryptography.RandomNumberGenerator.GetInt32(LetrasClave.Length)]));

/// <summary>Los días que dura una base desde que se crea o se extiende: las de clientes, los suyos; las demos, los de siempre.</summary>
private int DiasDeVigencia(string? tipo) => PlaygroundTipos.EsDeCliente(tipo ?? "") ? Config().DiasVigenciaClientes : Config().DiasVigencia;

/// <summary>Relee la configuración después de grabar el appsettings, sin esperar al aviso del archivo.</summary>
private void Recargar() => (configuracion as IConfigurationRoot)?.Reload();

/// <summary>La configuración del playground (<c>Settings:Playground</c>).</summary>
private PlaygroundConfig Config() => PlaygroundRutas.Config(configuracion);

/// <summary>La carpeta de las plantillas y bases de las demos; null, con la razón, si no se puede usar.</summary>
private string? Carpeta(out string? error) => PlaygroundRutas.Carpeta(configuracion, empresas, out error);

/// <summary>Cambia una función (`Funciones.Selrovik`) o un atributo (`ColorMarca`) de la configuración de una demo y lo deja guardado.</summary>
public string ConfigurarEmpresa(string alias, string clave, string valor)
{
    var (demo, _) = PlaygroundResolverDemo.Resolver(this, alias);
    if (demo == null) throw new InvalidOperationException($"No hay una demo «{alias}».");

    var partes = clave.Trim().Split(new[] { '.', ':' }, StringSplitOptions.RemoveEmptyEntries);
    // Only two shapes are accepted: "Funciones.<name>" (exactly two parts) or a single top-level
    // attribute listed in ConfigEditable. "Funciones.A.B" or "Nombre.X" are rejected here, before
    // the shared write lock is taken.
    if (partes.Length == 0) throw new ArgumentException("Falta `clave`: «Funciones.Selrovik», «ColorMarca», «Nombre»…");
    bool funcion = partes[0].Equals("Funciones", StringComparison.OrdinalIgnoreCase);
    if (!funcion || partes.Length != 2)
    {
        if (partes.Length != 1 || !ConfigEditable.Contains(partes[0]))
            throw new ArgumentException($"«{clave}» no se cambia desde acá. Se puede: Funciones.<función> ({string.Join(", ", Funciones())}), {string.Join(", ", ConfigEditable)}.");
    }

    // The previous value is captured inside the callback, but it is reported only after the lock
    // is released. The ??= keeps the first value read, so a repeated run of the callback cannot
    // overwrite it.
    string? antes = null;
    // Escritura serializes every writer of the configuration files, including
    // ReflejarEnLaApiDeDemos. The Release sits in finally so that an ArgumentException thrown
    // inside the callback cannot leave the lock held.
    Escritura.Wait();
    try
    {
        CambiarEmpresas((lista, _) =>
        {
            // Returning false tells CambiarEmpresas there is nothing to save. This covers an alias
            // missing from the list and a value that is already the same.
            if (!lista.TryGetValue(demo.Alias, out var empresa)) return false;
            object objetivo = empresa;
            var prop = partes[0];
            if (funcion)
            {
                // A demo whose Funciones section is absent gets an empty one, so the first flag
                // switched on creates it.
                empresa.Funciones ??= new FuncionesEmpresa();
                objetivo = empresa.Funciones;
                prop = partes[1];
            }
            // The lookup ignores case, so "funciones.selrovik" finds Selrovik. The reported name still
            // comes from the property, and the echoed clave keeps the caller's spelling.
            var pi = objetivo.GetType().GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)
                     ?? throw new ArgumentException($"No hay una función «{prop}». Son: {string.Join(", ", Funciones())}.");
            var nuevo = Convertir(valor, pi.PropertyType);
            var actual = pi.GetValue(objetivo);
            antes ??= Convert.ToString(actual, System.Globalization.CultureInfo.InvariantCulture);
            // Comparing the converted values avoids a save and a config reload when, for example,
            // "sí" is sent to a flag that is already true.
            if (Equals(actual, nuevo)) return false;
            pi.SetValue(objetivo, nuevo);
            return true;
        });
    }
    finally { Escritura.Release(); }
    // The "(antes …)" part compares raw text, so "1" against a stored "True" is still shown as a
    // change.
    return $"{demo.Nombre}: {clave} = {valor}" + (antes != null && antes != valor ? $" (antes {antes})" : "")
        + (PlaygroundRutas.HayStack
            ? " en la API de demos y en esta; las dos releen la configuración solas."
            : "; la API relee la configuración sola.");
}

/// <summary>La configuración de IA de una demo (el sabioai-appsettings): una clave con puntos (`Agents.Modelos.Agente`) que queda guardada en los archivos del despliegue; la API la relee sola. Las claves secretas no se tocan desde acá.</summary>
public string ConfigurarIa(string alias, string clave, string valor)
{
    var (demo, _) = PlaygroundResolverDemo.Resolver(this, alias);
    if (demo == null) throw new InvalidOperationException($"No hay una demo «{alias}».");
    var camino = clave.Trim().Split(new[] { '.', ':' }, StringSplitOptions.RemoveEmptyEntries);
    if (camino.Length == 0) throw new ArgumentException("Falta `clave`: «TicketsASabio», «Agents.Modelos.Agente», «Agents.Presupuestos.…».");
    // The ban works on substrings of every path segment. "Keywords", "Password" or any segment
    // containing "clave" is refused even when it holds no secret.
    if (camino.Any(c => c.Contains("key", StringComparison.OrdinalIgnoreCase) || c.Contains("secret", StringComparison.OrdinalIgnoreCase)
                     || c.Contains("token", StringComparison.OrdinalIgnoreCase) || c.Contains("clave", StringComparison.OrdinalIgnoreCase)
                     || c.Contains("pass", StringComparison.OrdinalIgnoreCase)))
        throw new ArgumentException("Las claves de IA no se cambian desde acá: las carga una persona en la configuración.");

    // Each existing copy is edited with the same path under Settings:SabioIA:Empresas:<alias>.
    // With a demo stack, the copy the demo API reads comes first in the list.
    var archivos = new List<string> { Path.Combine(FuncionesComunes.PUBLIC_PATH, "sabioai-appsettings.json") };
    if (PlaygroundRutas.HayStack) archivos.Insert(0, Path.Combine("/app/demo_archivos", "sabioai-appsettings.json"));
    var cambiados = archivos.Where(File.Exists).Count(a => EditarJson(a,
        new[] { "Settings", "SabioIA", "Empresas", demo.Alias }.Concat(camino).ToArray(), valor));
    // EditarJson returns true whenever it writes, so zero here means neither file exists, not that
    // the value was unchanged.
    if (cambiados == 0) throw new InvalidOperationException("No encontré el sabioai-appsettings para cambiarlo.");
    return $"{demo.Nombre}: IA {clave} = {valor} (en {cambiados} archivo{(cambiados == 1 ? "" : "s")}; la API relee la configuración sola).";
}

/// <summary>Cambia una clave del config.json del portal de demos; vale para todas las demos.</summary>
public string ConfigurarFront(string clave, string valor)
{
    const string ruta = "/app/demo_front/config.json";
    if (!File.Exists(ruta))
        throw new InvalidOperationException($"El config.json del portal de demos no está al alcance de esta API: hay que montarlo en {ruta} (el volumen del front de demos). Mientras, lo cambia una persona.");
    var camino = clave.Trim().Split(new[] { '.', ':' }, StringSplitOptions.RemoveEmptyEntries);
    // erpUrl is blocked because it points the portal at the demo API. Only the first segment is
    // checked, so a nested "erpUrl" further down is allowed.
    if (camino.Length == 0 || camino[0].Equals("erpUrl", StringComparison.OrdinalIgnoreCase))
        throw new ArgumentException("Esa clave no se cambia desde acá (erpUrl apunta el portal a la API de demos).");
    EditarJson(ruta, camino, valor);
    return $"Portal de demos: {clave} = {valor}. Vale para todas las demos; se ve al recargar la página.";
}

/// <summary>Vacía los cachés de los datos de una demo en esta API y, si hay una API de demos, también en esa.</summary>
public async Task<string> LimpiarCachesAsync(string alias, CancellationToken ct)
{
    var (demo, _) = PlaygroundResolverDemo.Resolver(this, alias);
    if (demo == null) throw new InvalidOperationException($"No hay una demo «{alias}».");

    using var scope = _scopes.CreateScope();
    // The local caches are cleared first and their count is kept. If the remote call fails
    // afterwards, this API has still been cleared.
    var aca = await scope.ServiceProvider.GetRequiredService<CachesDeEmpresa>().LimpiarAsync(demo.Alias);
    var url = PlaygroundRutas.HayStack ? Config().Stack?.UrlApi : null;
    if (string.IsNullOrEmpty(url))
        return $"{demo.Nombre}: vacié los cachés de la API ({aca} cosas guardadas). Lo próximo se lee de la base, como al reiniciar.";

    // The token is obtained as the demo itself. Clearing runs on the demo server with that
    // company's identity, not with this API's credentials.
    var acceso = await AccesoAsync(demo.Alias, 0);
    if (!acceso.Success || string.IsNullOrEmpty(acceso.Token)) throw new InvalidOperationException("No pude entrar a la demo en la API de demos: " + acceso.Error?.Detail);
    using var http = scope.ServiceProvider.GetRequiredService<IHttpClientFactory>().CreateClient();
    using var pedido = new HttpRequestMessage(HttpMethod.Post, url.TrimEnd('/') + "/sistemaconfig/cache/limpiar");
    pedido.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", acceso.Token);
    using var respuesta = await http.SendAsync(pedido, ct);
    if (!respuesta.IsSuccessStatusCode)
        throw new InvalidOperationException($"La API de demos respondió {(int)respuesta.StatusCode} al vaciar los cachés (¿todavía no tiene esta versión?).");
    var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
    var json = JsonNode.Parse(cuerpo);
    // "borradas" is read without validation. A body without it prints an empty count rather than
    // failing.
    return $"{demo.Nombre}: vacié los cachés de la API de demos ({json?["borradas"]} cosas guardadas) y los de esta ({aca}). " +
           "Lo próximo se lee de la base, como al reiniciar.";
}

/// <summary>Lleva a la configuración de la API de demos los cambios de empresa y de IA que tocan demos del playground.</summary>
public static (int Anotados, string Nota) ReflejarEnLaApiDeDemos(IEnumerable<CambioConfig> cambios, IReadOnlySet<string> playground)
{
    // Returns (0, null) without taking the lock when there is no stack or no playground demo, so
    // ordinary config saves cost nothing extra.
    if (!PlaygroundRutas.HayStack || playground.Count == 0) return (0, null);
    var empresas = new List<(string Alias, string[] Camino, string Valor)>();
    var ajustes = new List<(string[] Camino, string Valor)>();
    foreach (var c in cambios)
    {
        var s = c.Clave.Split(':');
        // Keys are colon paths, for example "Settings:Empresas:PLAY_x:Funciones:Selrovik" becomes
        // alias PLAY_x and path ["Funciones","Selrovik"]. SoloConsola is never mirrored. A null value
        // clears the attribute in Poner.
        if (s.Length > 3 && Igual(s[0], "Settings") && Igual(s[1], "Empresas") && playground.Contains(s[2]) && !Igual(s[3], "SoloConsola"))
            empresas.Add((s[2], s[3..], c.Valor));
        else if (s.Length > 4 && Igual(s[0], "Settings") && Igual(s[1], "SabioIA") && Igual(s[2], "Empresas") && playground.Contains(s[3]) && c.Valor != null)
            ajustes.Add((s, c.Valor));
    }
    if (empresas.Count == 0 && ajustes.Count == 0) return (0, null);

    Escritura.Wait();
    try
    {
        int anotados = 0;
        if (empresas.Count > 0)
            {
            var archivo = AppSettingsService.DeArchivo(PlaygroundRutas.AppSettingsDelStack);
            var config = archivo.GetAppSettings();
            foreach (var (alias, camino, valor) in empresas)
            {
                // Aliases match ignoring case. A demo missing on the stack is skipped and not
                // counted.
                var empresa = config.Settings.Empresas.FirstOrDefault(e => Igual(e.Key, alias)).Value;
                if (empresa == null) continue;
                Poner(empresa, camino, valor);
                anotados++;
            }
            // The file is saved only when something changed. It is saved once for the whole batch,
            // with a backup, using the version read above.
            if (anotados > 0) archivo.SaveAppSettingsConRespaldo(config, archivo.GetVersion());
        }
        var archivoIa = Path.Combine("/app/demo_archivos", "sabioai-appsettings.json");
        if (ajustes.Count > 0 && File.Exists(archivoIa))
            anotados += ajustes.Count(a => EditarJson(archivoIa, a.Camino, a.Valor));
        return (anotados, null);
    }
    catch (Exception ex)
    {
        MyLogger.logger.Warning(ex, "Playground: no se pudo llevar la configuración a la API de demos");
        return (0, ex.Message);
    }
    finally { Escritura.Release(); }
}

/// <summary>Pone un valor en un atributo de la empresa (texto, número, sí o no); sin valor lo limpia.</summary>
private static void Poner(object raiz, string[] camino, string valor)
{
    object objetivo = raiz;
    for (int i = 0; i < camino.Length; i++)
    {
        var pi = objetivo.GetType().GetProperty(camino[i], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)
                 ?? throw new ArgumentException($"«{string.Join(':', camino)}» no es un dato de la empresa.");
        if (i < camino.Length - 1)
        {
            // A missing intermediate section is created with the property type's parameterless
            // constructor, so the path can reach a leaf that did not exist yet.
            if (pi.GetValue(objetivo) == null) pi.SetValue(objetivo, Activator.CreateInstance(pi.PropertyType));
            objetivo = pi.GetValue(objetivo);
        }
        else pi.SetValue(objetivo, valor == null
            ? (pi.PropertyType.IsValueType ? Activator.CreateInstance(pi.PropertyType) : null)
            : Convertir(valor, pi.PropertyType));
    }
}

private static bool Igual(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

/// <summary>Los nombres de las funciones de una empresa (las que `Funciones.<nombre>` acepta).</summary>
private static IEnumerable<string> Funciones() =>
    typeof(FuncionesEmpresa).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
        .Where(p => p.PropertyType == typeof(bool)).Select(p => p.Name);

/// <summary>De texto a tipo (sí, no, prendida, apagada, on, off / true, false, 1, 0).</summary>
private static object Convertir(string valor, Type tipo)
{
    // A null value is treated as "". For a bool that is rejected, and for a string it stores "".
    var v = (valor ?? "").Trim();
    if (tipo == typeof(bool))
        return v.ToLowerInvariant() switch
        {
            "true" or "si" or "sí" or "on" or "prendida" or "prendido" or "1" => true,
            "false" or "no" or "apagada" or "apagado" or "off" or "0" => false,
            _ => throw new ArgumentException($"«{valor}» no es sí o no."),
        };
    if (tipo == typeof(string)) return v;
    // Other types use InvariantCulture, so decimals need a dot. Unparseable text throws
    // FormatException or InvalidCastException.
    return Convert.ChangeType(v, tipo, System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Cambia un valor dentro de un JSON (una clave por lista de claves) y lo deja guardado, con una copia del archivo anterior.</summary>
private static bool EditarJson(string ruta, string[] camino, string valor)
{
    var texto = File.ReadAllText(ruta);
    // Comments and trailing commas are tolerated on read, but they are lost on write because the
    // file is re-serialized from the tree.
    var raiz = JsonNode.Parse(texto, documentOptions: new JsonDocumentOptions
        { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
        ?? throw new InvalidOperationException($"{Path.GetFileName(ruta)} no es un JSON válido.");
    JsonObject actual = raiz;
    foreach (var paso in camino[..^1])
    {
        // se respeta la forma del archivo: una sección que está como objeto sigue como objeto
        var hallado = actual.FirstOrDefault(p => p.Key.Equals(paso, StringComparison.OrdinalIgnoreCase));
        // A key that exists but holds a non-object (a string or an array) is replaced by an empty
        // object under the same key spelling, discarding the old value.
        if (hallado.Value is JsonObject conLaSeccion) { actual = conLaSeccion; continue; }
        var nueva = new JsonObject();
        actual[hallado.Key ?? paso] = nueva;
        actual = nueva;
    }
    // The existing key's casing is reused, so "colormarca" updates "ColorMarca" instead of adding
    // a second key.
    var hoja = actual.FirstOrDefault(p => p.Key.Equals(camino[^1], StringComparison.OrdinalIgnoreCase)).Key ?? camino[^1];
    var v = valor.Trim();
    // Types are inferred from the text. "true"/"false" become booleans, "12" becomes a long and
    // "1.5" a decimal. "007" becomes the number 7, and a string field cannot be set to digits.
    actual[hoja] = v.ToLowerInvariant() is "true" or "false" ? JsonValue.Create(bool.Parse(v))
        : long.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var entero) ? JsonValue.Create(entero)
        : decimal.TryParse(v, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var decimales) ? JsonValue.Create(decimales)
        : JsonValue.Create(v);
    // The backup is taken just before the write and overwrites the previous backup, so only the
    // state before the latest edit is kept.
    File.Copy(ruta, ruta + ".pre-playground", overwrite: true);
    AtomicConfigWriter.Escribir(ruta, raiz.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    return true;
}

/// <summary>Los sabioai-appsettings que leen las demos: el de esta API y, con stack, antes el de la API de demos.</summary>
private static IEnumerable<string> ArchivosIa() =>
    (PlaygroundRutas.HayStack ? new[] { Path.Combine("/app/demo_archivos", "sabioai-appsettings.json") } : Array.Empty<string>())
        .Append(Path.Combine(FuncionesComunes.PUBLIC_PATH, "sabioai-appsettings.json")).Where(File.Exists);

/// <summary>La IA de las demos en una demo nueva: su cupo mensual (0: sin tope) y su modelo; la clave ya quedó en su empresa. Sin clave de las demos, nace sin IA.</summary>
private void PonerIaDeDemos(string alias)
{
    var ia = Config().IaDemos;
    if (string.IsNullOrWhiteSpace(ia.ClaveAnthropic)) return;
    var agentes = new[] { "Settings", "SabioIA", "Empresas", alias, "Agents" };
    foreach (var archivo in ArchivosIa())
    {
        EditarJson(archivo, [.. agentes, "Presupuestos", "CupoMensualUsd"], (ia.CupoMensualUsd > 0 ? ia.CupoMensualUsd : -1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(ia.Modelo)) EditarJson(archivo, [.. agentes, "Modelos", "Agente"], ia.Modelo);
    }
}

/// <summary>Saca la IA de una demo que se borra (su sección en Settings:SabioIA:Empresas).</summary>
private static void QuitarIaDeLaDemo(string alias)
{
    foreach (var archivo in ArchivosIa())
    {
        var raiz = JsonNode.Parse(File.ReadAllText(archivo), documentOptions: new JsonDocumentOptions
            { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        if (raiz?["Settings"]?["SabioIA"]?["Empresas"] is JsonObject empresas && empresas.Remove(alias))
            AtomicConfigWriter.Escribir(archivo, raiz.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }
}

/// <summary>Los modelos del catálogo, con la plantilla disponible en la carpeta y su tamaño.</summary>
public PlaygroundModelosResponseDTO Modelos()
{
    var carpeta = Carpeta(out var error);
    if (carpeta == null)
        return new PlaygroundModelosResponseDTO { Success = false, Error = CreateParameterError(error) };
    return new PlaygroundModelosResponseDTO
    {
        Success = true,
        Carpeta = carpeta,
        Modelos = PlaygroundCatalogo.Modelos.Select(m =>
        {
            var archivo = new FileInfo(Path.Combine(carpeta, m.Plantilla));
            return new PlaygroundModeloDTO
            {
                Id = m.Id,
                Rubro = m.Rubro,
                Subrubro = m.Subrubro,
                Descripcion = m.Descripcion,
                Plantilla = m.Plantilla,
                Disponible = archivo.Exists,
                TamanoMb = archivo.Exists ? (int)(archivo.Length / 1024 / 1024) : 0,
            };
        }).ToList(),
    };
}

/// <summary>Un modelo del catálogo o, si no está, una plantilla armada desde un cliente.</summary>
private static PlaygroundCatalogo.Modelo BuscarModelo(string id, string carpeta)
{
    var modelo = PlaygroundCatalogo.BuscarModelo(id);
    if (modelo != null) return modelo;
    // Without a folder only catalog models can be found. Templates built from a client live in the
    // folder.
    if (carpeta == null) return null;
    var plantilla = PlaygroundFabricaService.Plantillas(carpeta)
        .FirstOrDefault(x => string.Equals(x.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));
    if (plantilla != null)
        return new PlaygroundCatalogo.Modelo(plantilla.Id, RubroDesdeCliente, PerfilPlantilla.De(plantilla), PerfilPlantilla.Descripcion(plantilla), plantilla.Archivo);
    return null;
}

/// <summary>Las demos, de la más nueva a la más vieja, con los topes de la configuración.</summary>
public PlaygroundDemosResponseDTO Listar() => new PlaygroundDemosResponseDTO
{
    Success = true,
    Demos = Fichas().Select(f => ADto(f)).OrderByDescending(d => d.Creada).ToList(),
    MaxDemos = Config().MaxDemos,
    MaxDemosAPedido = Config().MaxDemosAPedido,
    MaxBasesClientes = Config().MaxBasesClientes,
};

public PlaygroundDemoResponseDTO Obtener(string alias)
{
    var ficha = LeerFicha(alias);
    if (ficha != null)
        return new PlaygroundDemoResponseDTO { Success = true, Demo = ADto(ficha) };
    return new PlaygroundDemoResponseDTO { Success = false, Error = CreateNotFoundError($"No hay una demo «{alias}».") };
}

/// <summary>Lo que la consola muestra de una demo: su ficha, cuánto del relevamiento respondió, si tiene IA y si un trabajo la está preparando.</summary>
private PlaygroundDemoDTO ADto(Ficha f)
{
    var (preguntas, respondidas) = PlaygroundCatalogo.Avance(f.Respuestas);
    var trabajando = _trabajos.Listar().Any(t => (t.Corriendo || t.EnCola) && string.Equals(t.Alias, f.Alias, StringComparison.OrdinalIgnoreCase));
    return new PlaygroundDemoDTO
    {
        Alias = f.Alias, Nombre = f.Nombre, Modelo = f.Modelo, Base = f.Base, Creador = f.Creador,
        Prospecto = f.Prospecto, Cuenta = f.Cuenta, APedido = f.APedido,
        ConIa = !string.IsNullOrWhiteSpace(configuracion[$"Settings:Empresas:{f.Alias}:ClaveAnthropic"]),
        Creada = f.Creada, Vence = f.Vence,
        Lista = File.Exists(f.Base) && !trabajando,
        Respondidas = respondidas, Preguntas = preguntas, Respuestas = new(f.Respuestas, StringComparer.OrdinalIgnoreCase),
        Color = configuracion[$"Settings:Empresas:{f.Alias}:ColorMarca"] ?? ColorDe(f),
        Trabajando = trabajando, Copia = f.Copia, Trabajo = f.Trabajo, Rol = f.Rol,
        Tipo = PlaygroundTipos.Normalizar(f.Tipo), Origen = f.Origen, ResumenOrigen = f.ResumenOrigen,
    };
}
    }
}
