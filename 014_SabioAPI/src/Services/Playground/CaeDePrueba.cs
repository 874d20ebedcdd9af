using System.Security.Cryptography.X509Certificates;
using SabioDbContext;
using static Comunes.MyLogger;

namespace SabioAPI.Services.Playground
{
    /// <summary>
    /// Datos de prueba del Playground. El PFX de homologación ARCA vive en playground/cae-homologacion.pfx de la
    /// carpeta pública (o en Settings:Playground:CaeCertificado), así que no viaja dentro del binario. Si no está,
    /// la base de demo queda sin certificado. Clave del PFX: Settings:Playground:CaeClave o la habitual.
    /// </summary>
    public static class CaeDePrueba
    {
        public const string ArchivoPorDefecto = "cae-homologacion.pfx";
        public const string MsgSinCertificado = "Esta es una base de demo del Playground: factura electrónico sólo contra la homologación de ARCA, con el certificado de prueba de Sabio, y este servidor no lo tiene. Copialo en playground/cae-homologacion.pfx de la carpeta pública (o completá Settings:Playground:CaeCertificado), o apagá la factura electrónica del talonario.";

        private const string ClaveHabitual = "<pfx-password>";

        /// <summary>
        /// The lock guards _ruta, _fecha and _parametro together so that one thread never sees a
        /// path from one load and a parameter from another.
        /// </summary>
        private static readonly object Candado = new();
        private static string? _ruta;
        private static DateTime _fecha;
        private static ParametrosModel? _parametro;

        /// <summary>El parámetro CAECERT de la base de playground: el sujeto, la vigencia y el PFX, leídos
        /// acá.</summary>
        public static ParametrosModel? Parametro(Microsoft.Extensions.Configuration.IConfiguration configuracion, short empresa)
        {
            var playground = PlaygroundRutas.Config(configuracion);
            var archivo = string.IsNullOrWhiteSpace(playground.CaeCertificado)
                ? Path.Combine(PlaygroundRutas.Archivos, ArchivoPorDefecto)
                : playground.CaeCertificado.Trim();
            // A missing file returns null without touching the cache, so the cached certificate
            // comes back as soon as the file reappears.
            if (!File.Exists(archivo)) return null;
            // The write time lets a replaced PFX at the same path be reloaded without restarting
            // the process.
            var fecha = File.GetLastWriteTimeUtc(archivo);
            lock (Candado)
            {
                // The file is reloaded only when the path or the write time changes. A failed load
                // caches null, so it is retried only after the file changes.
                if (_ruta != archivo || _fecha != fecha)
                {
                    _parametro = Cargar(archivo, playground.CaeClave);
                    _ruta = archivo;
                    _fecha = fecha;
                }
                // A new model is built on each call so the empresa value can vary and callers
                // never modify the cached instance.
                return _parametro == null ? null : new ParametrosModel
                {
                    Empres = empresa, Codigo = "CAECERT", Descri = "Certificado de homologación (Playground)",
                    Texto1 = _parametro.Texto1, Fecha1 = _parametro.Fecha1, Fecha2 = _parametro.Fecha2, Memo1 = _parametro.Memo1
                };
            }
        }

        /// <summary>El parámetro GENCAE0000 del talonario de prueba (homologación): PuntoFactura = "wsfe".</summary>
        public static ParametrosModel Boca(short empresa) => new()
        {
            Empres = empresa, Codigo = "GENCAE0000", Descri = "Factura electrónica de prueba (Playground)", Texto1 = "wsfe"
        };

        /// <summary>Abre el PFX probando las claves conocidas y devuelve el parámetro (Memo1 = el PFX
        /// reexportado en Base64 con la clave habitual). Si no abre ninguna devuelve null.</summary>
        private static ParametrosModel? Cargar(string ruta, string? clave)
        {
            var bytes = File.ReadAllBytes(ruta);
            // Keys are tried in order: configured key, then the usual key, then empty. Null is
            // dropped, and duplicates are tried only once.
            foreach (var pass in new[] { clave, ClaveHabitual, "" }.Where(c => c != null).Distinct())
            {
                try
                {
                    using var cert = X509CertificateLoader.LoadPkcs12(bytes, pass, X509KeyStorageFlags.Exportable);
                    // A certificate without a private key stops the search for good; other keys
                    // are not tried, and the call ends in the warning.
                    if (!cert.HasPrivateKey) break;
                    return new ParametrosModel
                    {
                        Codigo = "CAECERT", Texto1 = cert.Subject, Fecha1 = cert.NotBefore, Fecha2 = cert.NotAfter,
                        Memo1 = Convert.ToBase64String(cert.Export(X509ContentType.Pfx, ClaveHabitual))
                    };
                }
                catch (Exception) { /* clave vieja: pruebo la próxima */ }
            }
            logger.Warning("Playground: no se pudo abrir el certificado de homologación {Ruta} (clave o archivo inválidos).", ruta);
            return null;
        }
    }
}
