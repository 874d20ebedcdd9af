using System.Collections.Generic;

namespace QuataTia.DTOs.Exportaciones
{
    /// <summary>
    /// Codificaciones validas para grabar archivos de exportacion.
    /// El valor se persiste en CODIFICACION y se resuelve al grabar.
    /// 'ANSI' no es un CodePage real (sería la codepage del sistema operativo);
    /// se usa Windows-1252 que es la equivalente en Windows occidental/español.
    /// </summary>
    public static class CodificacionesDeTexto
    {
        /// <summary>
        /// These strings are what gets persisted, and Normalizar compares against them. Renaming
        /// one breaks matching for values already stored.
        /// </summary>
        public const string Ascii = "ASCII";
        public const string Utf8 = "UTF-8";
        public const string Utf8ConBom = "UTF-8-BOM";
        public const string Iso88591 = "ISO-8859-1";
        public const string Windows1252 = "WINDOWS-1252";

        /// <summary>
        /// Default segun el tipo de archivo cuando no se indica nada.
        /// CSV -> UTF-8.
        /// Resto -> ASCII.
        /// </summary>
        public static string PorDefecto(int tipoArchivo) => tipoArchivo == 2 ? Utf8 : Ascii;

        /// <summary>
        /// Lista canonica de codificaciones. El value es lo que se persiste;
        /// el label es lo que ve el operador.
        /// </summary>
        public static readonly IReadOnlyList<(string value, string label)> Todas = new[]
        {
            (Ascii,       "ASCII"),
            (Utf8,        "UTF-8"),
            (Utf8ConBom,  "UTF-8 con BOM"),
            (Iso88591,    "ISO-8859-1 (Latin-1)"),
            (Windows1252, "Windows-1252 (ANSI)"),
        };

        /// <summary>Devuelve la coincidencia canonica por valor case-insensitive o null.</summary>
        public static string? Normalizar(string? valor)
        {
            // Trimming first means " utf-8 " still matches and resolves to "UTF-8". A null, empty
            // or all-blank value falls through to null here.
            var limpio = valor?.Trim();
            if (string.IsNullOrEmpty(limpio)) return null;
            // The canonical constant from Todas is returned, not the caller's text, so
            // "windows-1252" comes back as "WINDOWS-1252". Any value not in the list yields null,
            // so callers must supply their own fallback (for example PorDefecto).
            foreach (var (v, _) in Todas)
            {
                if (string.Equals(v, limpio, System.StringComparison.OrdinalIgnoreCase))
                    return v;
            }
            return null;
        }
    }
}
