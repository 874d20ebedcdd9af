/*
 * Builds configuration roots over a temporary folder to check how configuration layers stack.
 * Tests write JSON files into the folder, and Armar chains the base and Local JSON files,
 * optionally followed by the live layer. Every root that is built is recorded in _armadas, so
 * Dispose can release it, clear pooled SQLite connections and then delete the folder.
 */
using Microsoft.Extensions.Configuration;
using SabioAPI.Services.Configuration;

namespace Sabio.Tests.SabioAPI;

// Capas de la configuración: AddJsonTolerante (archivos opcionales, un JSON roto no tumba nada, el
// último manda) y AddConfiguracionViva (va última: lo grabado en configuracion.db pisa a los JSON;
// apagada, rigen los JSON).
public class ConfiguracionCapasTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string _carpeta = Directory.CreateTempSubdirectory("sabio-config-").FullName;
    private readonly List<IConfigurationRoot> _armadas = new();

    public void Dispose()
    {
        // Roots that implement IDisposable release their providers here. Roots that don't are
        // skipped by the conditional cast.
        foreach (IConfigurationRoot c in _armadas) (c as IDisposable)?.Dispose();
        // Pooled SQLite connections can keep configuracion.db open. Clearing the pools first lets
        // the folder delete below go through.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // An IOException during cleanup is ignored, so a leftover folder never fails the test.
        try { Directory.Delete(_carpeta, true); } catch (IOException) { }
    }

    private void Escribir(string archivo, string json) => File.WriteAllText(Path.Combine(_carpeta, archivo), json);

    /// <summary>
    /// Sources added later override earlier ones. Local overrides base, and the live layer, added
    /// last, overrides both.
    /// </summary>
    private IConfigurationRoot Armar(bool conViva)
    {
        IConfigurationBuilder b = new ConfigurationBuilder().SetBasePath(_carpeta)
            .AddJsonTolerante("appsettings.json")
            .AddJsonTolerante("appsettings.Local.json");
        if (conViva)
            b.AddConfiguracionViva(_carpeta, "appsettings.json", "appsettings.Local.json");
        IConfigurationRoot c = b.Build();
        _armadas.Add(c);
        return c;
    }

    [Fact]
    public void Json_tolerante_el_ultimo_manda_y_un_archivo_roto_o_ausente_no_frena()
    {
        Escribir("appsettings.json", """{ "Settings": { "UrlPublicaApi": "http://base", "Llave": "k" } }""");
        // The missing closing brace makes this file invalid JSON.
        Escribir("appsettings.Local.json", """{ "Settings": { "UrlPublicaApi": "http://local" }""");   // roto

        IConfigurationRoot c = new ConfigurationBuilder().SetBasePath(_carpeta)
            .AddJsonTolerante("appsettings.json")
            .AddJsonTolerante("appsettings.Local.json")
            .AddJsonTolerante("no-existe.json")
            .Build();
        _armadas.Add(c);
        // The broken Local file is skipped, so the base value is read.
        Assert.Equal("http://base", c["Settings:UrlPublicaApi"]);

        Escribir("appsettings.Local.json", """{ "Settings": { "UrlPublicaApi": "http://local" } }""");
        // After the file is fixed, Reload picks up Local, whose URL wins. Llave still comes from
        // base because Local does not define it.
        c.Reload();
        Assert.Equal("http://local", c["Settings:UrlPublicaApi"]);
        Assert.Equal("k", c["Settings:Llave"]);
    }

    [Fact]
    public void Configuracion_viva_va_ultima_y_apagada_rigen_los_json()
    {
        Escribir("appsettings.json", """{ "Settings": { "UrlPublicaApi": "http://base" } }""");

        IConfigurationRoot c = Armar(conViva: true);
        Assert.Equal("http://base", c["Settings:UrlPublicaApi"]);
        // This key appears only while the live layer is active. The first build also creates the
        // database file.
        Assert.NotNull(c["Sabio:VersionConfiguracion"]);
        Assert.True(File.Exists(Path.Combine(_carpeta, ConfiguracionViva.Archivo)));

        // Lo que se graba en la base (la pantalla) pisa al archivo.
        var viva = new ConfiguracionViva(_carpeta);
        viva.Grabar([new CambioConfig("Settings:UrlPublicaApi", "http://pantalla")], null, "prueba", null);
        // A root built after the save reads the stored value. A root built without the live layer
        // still sees the JSON value.
        Assert.Equal("http://pantalla", Armar(conViva: true)["Settings:UrlPublicaApi"]);
        Assert.Equal("http://base", Armar(conViva: false)["Settings:UrlPublicaApi"]);

        // The previous value is kept and restored in finally, so the variable does not leak into
        // other tests.
        string? antes = Environment.GetEnvironmentVariable(ConfiguracionViva.VariableApagado);
        try
        {
            Environment.SetEnvironmentVariable(ConfiguracionViva.VariableApagado, "off");
            IConfigurationRoot apagada = Armar(conViva: true);
            Assert.Equal("http://base", apagada["Settings:UrlPublicaApi"]);
            // With the variable set, the live layer adds nothing: the JSON value holds and the
            // version key is missing.
            Assert.Null(apagada["Sabio:VersionConfiguracion"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable(ConfiguracionViva.VariableApagado, antes);
        }
    }

    [Fact]
    public void La_base_viva_no_queda_abierta_a_los_demas_usuarios()
    {
        // Unix file modes can't be read on Windows, so the test returns early there.
        if (OperatingSystem.IsWindows()) return;
        Escribir("appsettings.json", """{ "Settings": { "Llave": "k" } }""");

        Armar(conViva: true);
        UnixFileMode modo = File.GetUnixFileMode(Path.Combine(_carpeta, ConfiguracionViva.Archivo));
        // The mask keeps only the read and write bits for other users, and both must be clear.
        Assert.Equal(UnixFileMode.None, modo & (UnixFileMode.OtherRead | UnixFileMode.OtherWrite));
    }

    [Fact]
    public void El_json_reescrito_no_queda_abierto_a_los_demas_usuarios()
    {
        if (OperatingSystem.IsWindows()) return;
        string archivo = Path.Combine(_carpeta, "appsettings.json");

        ConfigJson.Reescribir<global::Comunes.Models.AppSettings>(archivo, Newtonsoft.Json.Linq.JObject.Parse("""{ "Settings": { "Llave": "k" } }"""));
        UnixFileMode modo = File.GetUnixFileMode(archivo);
        Assert.Equal(UnixFileMode.None, modo & (UnixFileMode.OtherRead | UnixFileMode.OtherWrite));
    }
}
