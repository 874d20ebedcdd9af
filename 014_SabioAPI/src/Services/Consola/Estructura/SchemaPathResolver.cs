/*
 * Finds the schema XML file. A configured path wins when that file exists. Otherwise the resolver
 * searches for the default file name in the current directory and each of its ancestors, then does
 * the same from the application base directory. It returns null when none of these yields a file.
 */
namespace SabioAPI.Services.Consola.Estructura
{
    public sealed class SchemaPathResolver
    {
        private Microsoft.Extensions.Configuration.IConfiguration _configuration;

        private const string ConfigKey = "Settings:Estructura:SchemaPath";

        private const string SchemaFileName = "schema.xml";

        public SchemaPathResolver(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string? Resolver()
        {
            // A configured path that is blank or points to a missing file is not an error; the
            // resolver silently falls back to the directory search.
            string? configurada = _configuration[ConfigKey];
            if (!string.IsNullOrWhiteSpace(configurada) && System.IO.File.Exists(configurada))
            {
                // A relative configured path is made absolute against the current directory.
                // Callers such as the loader's cache therefore compare consistent full paths.
                return System.IO.Path.GetFullPath(configurada);
            }

            foreach (string item in CandidatosRaiz())
            {
                string? encontrada = BuscarHaciaArriba(item);
                if (encontrada != null)
                {
                    return encontrada;
                }
            }

            return null;
        }

        private static System.Collections.Generic.IEnumerable<string> CandidatosRaiz()
        {
            yield return System.IO.Directory.GetCurrentDirectory();
            yield return System.AppContext.BaseDirectory;
        }

        private static string? BuscarHaciaArriba(string desde)
        {
            // The walk climbs through Parent until it passes the root, where Parent is null. The
            // nearest match wins. For example, a match in the current directory is preferred over
            // one in its parent.
            for (System.IO.DirectoryInfo? directoryInfo = new System.IO.DirectoryInfo(desde); directoryInfo != null; directoryInfo = directoryInfo.Parent)
            {
                string candidato = System.IO.Path.Combine(directoryInfo.FullName, SchemaFileName);
                if (System.IO.File.Exists(candidato))
                {
                    return candidato;
                }
            }

            return null;
        }
    }
}
