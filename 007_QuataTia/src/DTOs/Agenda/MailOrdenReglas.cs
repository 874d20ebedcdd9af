/*
 * Holds fixed limits and the colour palette used when sorting mail. Hex maps a preset colour name
 * to its hex code through the Colores table, falling back to a grey for null or unknown names.
 */
using System.Collections.Generic;

namespace QuataTia.DTOs.Agenda
{
    // Valores fijos para ordenar el correo.
    public static class MailOrdenReglas
    {
        public const int MaxMensajes = 300;
        public const int MaxRemitentesIa = 120;
        public const int MaxRemitentes = 150;
        public const int MaxEtiquetas = 7;
        public const string ParaResponder = "Para responder";

        /// <summary>
        /// Keys run from preset0 to preset24, 25 entries; lookup is case-sensitive since the
        /// dictionary uses the default string comparer.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Colores = new Dictionary<string, string>
        {
            ["preset0"] = "#E74856",
            ["preset1"] = "#F7630C",
            ["preset2"] = "#B1785B",
            ["preset3"] = "#D2A500",
            ["preset4"] = "#10893E",
            ["preset5"] = "#038387",
            ["preset6"] = "#5E7A31",
            ["preset7"] = "#0078D4",
            ["preset8"] = "#8764B8",
            ["preset9"] = "#C239B3",
            ["preset10"] = "#6B7A8F",
            ["preset11"] = "#414C59",
            ["preset12"] = "#878787",
            ["preset13"] = "#4C4C4C",
            ["preset14"] = "#2B2B2B",
            ["preset15"] = "#A4262C",
            ["preset16"] = "#CA5010",
            ["preset17"] = "#8E562E",
            ["preset18"] = "#986F0B",
            ["preset19"] = "#0B6A0B",
            ["preset20"] = "#00666D",
            ["preset21"] = "#4C6A1D",
            ["preset22"] = "#004E8C",
            ["preset23"] = "#5C2E91",
            ["preset24"] = "#881798",
        };

        // Color de Outlook por nombre, para mandarlo a Graph como hex. Un nombre
        // que no sea de la paleta cae al gris.
        public static string Hex(string color)
        {
            // The null check comes first because TryGetValue throws on a null key; for example
            // Hex("preset7") gives "#0078D4", while Hex("Preset7") or Hex(null) gives "#878787",
            // the same value as preset12.
            return color != null && Colores.TryGetValue(color, out var hex) ? hex : "#878787";
        }
    }
}
