using System.Security.Cryptography;
using SabioAPI.Services.Configuration;

namespace Sabio.Tests.SabioAPI;

// El modo `--probar-config <carpeta> <informe>` de Program.cs: ConfiguracionAlDia.Probar prueba la puesta al día
// sobre una copia descartable de los archivos de la carpeta (la carpeta queda como estaba, sin base de
// configuración), deja el informe en JSON y devuelve 0 si todo salió bien.
public class ProgramaModosTests : IDisposable
{
    private readonly string _carpeta = Directory.CreateTempSubdirectory("sabio-probar-config-").FullName;
    private readonly string _informe = Path.Combine(Path.GetTempPath(), $"sabio-probar-informe-{Guid.NewGuid():N}.json");

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_carpeta, true); } catch (IOException) { }
        try { File.Delete(_informe); } catch (IOException) { }
    }

    [Fact]
    public void Probar_config_trabaja_sobre_una_copia_y_deja_el_informe()
    {
        string appsettings = Path.Combine(_carpeta, "appsettings.json");
        File.WriteAllText(appsettings, """{ "Settings": { "UrlPublicaApi": "http://base", "Empresas": { "demo": { "Nombre": "Demo" } } } }""");
        byte[] antes = SHA256.HashData(File.ReadAllBytes(appsettings));

        int salida = ConfiguracionAlDia.Probar(_carpeta, _informe);

        Assert.Equal(0, salida);
        // La carpeta probada no se toca: ni el archivo ni una base de configuración nueva al lado.
        Assert.Equal(antes, SHA256.HashData(File.ReadAllBytes(appsettings)));
        Assert.Equal(["appsettings.json"], Directory.GetFiles(_carpeta).Select(Path.GetFileName));
        var informe = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(_informe));
        Assert.Equal(_carpeta, (string?)informe["carpeta"]);
        Assert.True((bool?)informe["ok"]);
        Assert.True((bool?)informe["archivosIntactos"]);
    }
}
