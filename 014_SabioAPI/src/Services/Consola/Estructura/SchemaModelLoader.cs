/*
 * Loads the schema description into a DbSchemaModel. It asks SchemaPathResolver for the file's
 * location, reads the XML into a DataSet and projects it with SchemaSetProjector. The result is
 * cached and keyed by file path and last-write time. Calls with the same path and stamp return the
 * same instance, and any change to either makes the file load again.
 */
namespace SabioAPI.Services.Consola.Estructura
{
    public sealed class SchemaModelLoader
    {
        private SchemaPathResolver _pathResolver;

        private readonly object _gate;
        private SabioAPI.Services.Consola.Estructura.Modelo.DbSchemaModel? _cache;
        private string? _cachePath;
        private System.DateTime _cacheStamp;

        public SchemaModelLoader(SchemaPathResolver pathResolver)
        {
            _pathResolver = pathResolver;
            _gate = new object();
        }

        public SabioAPI.Services.Consola.Estructura.Modelo.DbSchemaModel Cargar()
        {
            string ruta = _pathResolver.Resolver() ?? throw new System.IO.FileNotFoundException("No se encontró schema.xml. Configurá 'Settings:Estructura:SchemaPath' o ejecutá la API desde el repo.");
            // The timestamp is read before taking the lock. An edit to the file made after this
            // point is picked up on the next call.
            System.DateTime stamp = System.IO.File.GetLastWriteTimeUtc(ruta);
            lock (_gate)
            {
                // The check and the reload both happen under _gate, so concurrent callers never
                // read a half-updated cache or its three fields out of step.
                if (_cache != null && _cachePath == ruta && _cacheStamp == stamp)
                {
                    return _cache;
                }

                System.Data.DataSet dataSet = new System.Data.DataSet();
                // DTDs are ignored and no resolver is set, so the reader does not fetch any
                // external entity or resource referenced by the file.
                System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Ignore,
                    XmlResolver = null
                };
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(ruta, settings))
                {
                    dataSet.ReadXml(reader);
                }
                _cache = SchemaSetProjector.FromDataSet(dataSet);
                _cachePath = ruta;
                _cacheStamp = stamp;
                return _cache;
            }
        }
    }
}
