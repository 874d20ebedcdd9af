using Microsoft.EntityFrameworkCore;
using SabioAPI.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SabioAPI.GlobalUsings;

namespace SabioAPI.Services.Playground
{
    /// <summary>
    /// Bases de demo del Playground, reconocidas por el prefijo del nombre de su archivo
    /// (<c>PLAY_</c> o, en las más viejas, <c>DEMO_</c>/<c>CLI_</c>).
    ///
    /// Se usa para impedir que en ellas se cargue un certificado de CAE propio o se prenda CAEA
    /// en un talonario: sólo facturan contra la homologación de ARCA con el certificado de prueba.
    /// </summary>
    public static class BasesDemo
    {
        /// <summary>Prefijo de las bases de demo actuales del Playground.</summary>
        public const string PrefijoPlayground = "PLAY_";

        public static readonly IReadOnlyList<string> Prefijos = [PrefijoPlayground, "DEMO_", "CLI_"];

        /// Mensaje con que se rechaza, en una base demo, la escritura del CAE.
        public const string MsgCae = "Esta es una base de demo del Playground: factura electrónico sólo contra la "
            + "homologación de ARCA, con el certificado de prueba de Sabio. No se le carga un certificado propio "
            + "ni se prende CAEA en un talonario.";

        /// <summary>Si la base es de demo, mirando el nombre del archivo y no el alias.
        /// <b>En la edición Ibis nunca es demo</b>.</summary>
        public static bool EsDemo(string? database)
        {
            // In the Ibis edition, every database is treated as real, whatever the file is called.
            if (Edicion.EsIbis) return false;
            // Backslashes become slashes so that Windows paths also reduce to the file name. For
            // example, "C:\\dat\\PLAY_x.fdb" gives "PLAY_x.fdb".
            var nombre = Path.GetFileName((database ?? string.Empty).Replace('\\', '/'));
            // The match is on the prefix and ignores case, so "play_" matches too. A null or empty
            // name never matches.
            return Prefijos.Any(p => nombre.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>La base que sirve este DbContext, mirada por su
        /// <c>Database.GetDbConnection().Database</c>.</summary>
        public static bool EsDemo(Microsoft.EntityFrameworkCore.DbContext db)
            => EsDemo(db.Database.GetDbConnection().Database);

        /// <summary>Los parámetros del CAE: <c>CAECERT</c>, sus variantes <c>CAECERT-*</c> y los
        /// <c>GENCAE*</c>.</summary>
        public static bool EsParametroDeCae(string? codigo)
        {
            // "caecert-2" and " gencaex " both count after trimming and upper-casing.
            var c = (codigo ?? string.Empty).Trim().ToUpperInvariant();
            return c == "CAECERT" || c.StartsWith("CAECERT-", StringComparison.Ordinal) || c.StartsWith("GENCAE", StringComparison.Ordinal);
        }

        /// <summary>Sólo el del certificado en sí y sus variantes, no los <c>GENCAE*</c>.</summary>
        public static bool EsCertificado(string? codigo)
        {
            var c = (codigo ?? string.Empty).Trim().ToUpperInvariant();
            return c == "CAECERT" || c.StartsWith("CAECERT-", StringComparison.Ordinal);
        }

        /// <summary>Un SQL que escribe (UPDATE, INSERT, MERGE o EXECUTE BLOCK) y toca la columna
        /// <c>ESCAEA</c> o el parámetro <c>CAECERT</c>.</summary>
        public static bool SqlTocaCae(string? sql)
        {
            // This is a plain text search. Words inside names or literals also count, so it is
            // broad rather than exact.
            var s = (sql ?? string.Empty).ToUpperInvariant();
            var escribe = s.Contains("UPDATE", StringComparison.Ordinal)
                       || s.Contains("INSERT", StringComparison.Ordinal)
                       || s.Contains("MERGE", StringComparison.Ordinal)
                       || s.Contains("EXECUTE BLOCK", StringComparison.Ordinal);
            // Both parts must hold: a read that mentions CAECERT is allowed.
            return escribe && (s.Contains("ESCAEA", StringComparison.Ordinal) || s.Contains("CAECERT", StringComparison.Ordinal));
        }
    }
}
