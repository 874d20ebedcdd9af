/*
 * Turns an ARCA registration record into suggested answers for the questionnaire: the IVA
 * condition, the fiscal place, the business activity, and whether the business sells products or
 * services. Normal strips accents and uppercases the text. Each line of the Actividades text is
 * then classified by its prefix, and the matches drive the activity and sells answers. The reason
 * given for those answers summarises the first two activities. Sugerir keeps only suggestions
 * whose question exists in the PlaygroundCatalogo questionnaire and whose answer parts are all
 * among that question's options. Rubro reuses the same classifier and returns the first activity
 * it recognises.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.Playground;
using SabioAPI.Services.Playground;

namespace SabioAPI.Services.Implementaciones;

public static class ImplementacionesArca
{
    /// <summary>
    /// Pregunta is a questionnaire question id, Respuesta may join several options with "; ", and
    /// Motivo explains the suggestion.
    /// </summary>
    public sealed record Sugerencia(string Pregunta, string Respuesta, string Motivo);

    private static readonly CultureInfo EsAr = CultureInfo.GetCultureInfo("es-AR");
    private static readonly string[] DeSalud = ["SALUD", "MEDIC", "HOSPITAL", "ODONTOLOG", "INTERNACION"];
    /// <summary>
    /// Connector words that ComoLugar lowercases after title-casing, only when they have spaces on
    /// both sides, e.g. "SANTIAGO DEL ESTERO" becomes "Santiago del Estero".
    /// </summary>
    private static readonly string[] Enlaces = ["De", "Del", "La", "Las", "Los", "El", "Y"];

    public static List<Sugerencia> Sugerir(CuentaABMInscripcionAfipDTO constancia)
    {
        var salida = new List<Sugerencia>();

        var condicionIva = CondicionIva(constancia);
        if (condicionIva is not null)
            salida.Add(new("empresa.condicion_iva", condicionIva,
                string.IsNullOrWhiteSpace(constancia.NomRegIva) ? "Es su condición en ARCA." : $"En ARCA figura como {constancia.NomRegIva.Trim()}."));

        var lugar = Lugar(constancia);
        if (lugar is not null)
            salida.Add(new("empresa.provincia", lugar, "Es su domicilio fiscal."));

        var actividades = Actividades(constancia);
        // Clasificar returns null for activities it does not recognise, and OfType<Clase>() drops
        // those.
        var clases = actividades.Select(Clasificar).OfType<Clase>().ToList();
        // Shared reason for the activity and sells answers; it is empty when no activities are
        // registered.
        var soporte = actividades.Count == 0 ? "" : $"Por lo que tiene inscripto en ARCA: {Resumen(actividades)}";

        // En el orden en que las opciones aparecen en el cuestionario.
        var rubros = clases.Select(c => c.Opcion).OfType<string>().Distinct().ToList();
        if (rubros.Count > 0)
            salida.Add(new("negocio.actividad",
                string.Join("; ", EnElOrdenDelCuestionario("negocio.actividad", rubros)), soporte));

        // Mixed classes give "Productos y servicios"; otherwise every class agrees, so the first
        // one decides.
        if (clases.Count > 0)
            salida.Add(new("negocio.vende",
                clases.Any(c => c.Producto) && clases.Any(c => !c.Producto) ? "Productos y servicios"
                    : clases[0].Producto ? "Productos" : "Servicios",
                soporte));

        // Sólo las que caben: la respuesta tiene que ser una opción que el usuario recibiría.
        var preguntas = PlaygroundCatalogo.Cuestionario().SelectMany(s => s.Preguntas)
            .ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        // A suggestion is dropped whole if its question id is missing, or if any part is not an
        // option; ToDictionary requires question ids to be unique ignoring case.
        return salida.Where(s => preguntas.TryGetValue(s.Pregunta, out var p)
            && (p.Opciones.Count == 0 || Partes(s.Respuesta).All(o => p.Opciones.Contains(o)))).ToList();
    }

    /// <summary>El rubro y la actividad de la primera actividad inscripta que se pudo clasificar.</summary>
    public static (string Rubro, string Actividad)? Rubro(CuentaABMInscripcionAfipDTO constancia)
    {
        // Registration order decides: the first classifiable line wins, and its text is returned
        // sentence-cased.
        foreach (var actividad in Actividades(constancia))
        {
            var clase = Clasificar(actividad);
            if (clase is not null)
                return (clase.Rubro, ComoOracion(actividad));
        }
        return null;
    }

    private static string CondicionIva(CuentaABMInscripcionAfipDTO c)
    {
        var nombre = Normal(c.NomRegIva);
        // MONOTRIB is tested first, so "RESPONSABLE MONOTRIBUTO" yields Monotributo. "NO
        // INSCRIPTO" is kept out of Responsable inscripto. A non-empty name matching none of these
        // yields null without consulting RegIva.
        if (nombre.Contains("MONOTRIB", StringComparison.Ordinal)) return "Monotributo";
        if (nombre.Contains("EXENT", StringComparison.Ordinal)) return "Exento";
        if (nombre.Contains("INSCRIP", StringComparison.Ordinal) && !nombre.Contains("NO INSCRIP", StringComparison.Ordinal)) return "Responsable inscripto";

        // Sin nombre, el código REG-IVA del maestro.
        return nombre.Length > 0 ? null : c.RegIva switch
        {
            1 => "Responsable inscripto",
            6 => "Monotributo",
            4 => "Exento",
            _ => null
        };
    }

    private static string Lugar(CuentaABMInscripcionAfipDTO c)
    {
        // Province comes first, then locality; Distinct drops a locality equal to the province
        // ignoring case, so "CORDOBA" and "Cordoba" give just "Cordoba".
        var partes = new[] { c.Provincia, c.Localidad }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(ComoLugar).ToList();
        return partes.Count == 0 ? null : string.Join(", ", partes.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null gives an empty list; leading '-', '•' and space characters are stripped from each line.
    /// </summary>
    private static List<string> Actividades(CuentaABMInscripcionAfipDTO c) =>
        (c.Actividades ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => a.TrimStart('-', '•', ' ').Trim()).Where(a => a.Length > 0).ToList();

    /// <summary>Clasifica la actividad por cómo empieza su descripción.</summary>
    private static Clase Clasificar(string actividad)
    {
        var a = Normal(actividad);
        if (a.StartsWith("VENTA AL POR MAYOR", StringComparison.Ordinal)) return new("Distribuidora", "Distribución mayorista", true);
        if (a.StartsWith("VENTA AL POR MENOR", StringComparison.Ordinal)) return new("Retail", "Venta minorista", true);
        if (a.StartsWith("FABRICACION", StringComparison.Ordinal) || a.StartsWith("ELABORACION", StringComparison.Ordinal)
            || a.StartsWith("CONFECCION", StringComparison.Ordinal)) return new("Fábrica", "Fabricación", true);
        if (a.StartsWith("CONSTRUCCION", StringComparison.Ordinal) || a.StartsWith("OBRAS DE", StringComparison.Ordinal)) return new("Obra", "Obras y proyectos", false);
        if (a.StartsWith("REPARACION", StringComparison.Ordinal) || a.StartsWith("MANTENIMIENTO", StringComparison.Ordinal)) return new("Servicios", "Servicio técnico", false);
        if (a.StartsWith("SERVICIOS INMOBILIARIOS", StringComparison.Ordinal)) return new("Inmobiliario", "Inmobiliaria", false);
        // Must run before the generic SERVICIO test so health services are not classed as plain
        // services.
        if (a.Contains("OBRAS SOCIALES", StringComparison.Ordinal) || (a.StartsWith("SERVICIO", StringComparison.Ordinal)
            && DeSalud.Any(s => a.Contains(s, StringComparison.Ordinal)))) return new("Salud", "Salud", false);
        // Generic services have a null Opcion, so they count toward the sells answer but add no
        // activity option.
        if (a.StartsWith("SERVICIO", StringComparison.Ordinal)) return new("Servicios", null, false);

        return null;
    }

    private static IEnumerable<string> EnElOrdenDelCuestionario(string pregunta, List<string> elegidas)
    {
        var opciones = PlaygroundCatalogo.Cuestionario().SelectMany(s => s.Preguntas)
            .FirstOrDefault(p => string.Equals(p.Id, pregunta, StringComparison.OrdinalIgnoreCase))?.Opciones ?? [];
        // Chosen options follow the questionnaire's order, with unlisted ones appended in their
        // own order; Sugerir later discards those unless the question has no options.
        return opciones.Where(elegidas.Contains).Concat(elegidas.Where(e => !opciones.Contains(e)));
    }

    /// <summary>
    /// Three activities "A", "B", "C" give "A; B y 1 más."; one gives "A.".
    /// </summary>
    private static string Resumen(List<string> actividades) =>
        string.Join("; ", actividades.Take(2).Select(ComoOracion)) + (actividades.Count > 2 ? $" y {actividades.Count - 2} más." : ".");

    private static List<string> Partes(string respuesta) =>
        respuesta.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    private static string ComoLugar(string texto)
    {
        // Lowercasing first makes ToTitleCase capitalise words that arrive in all capitals.
        var d = EsAr.TextInfo.ToTitleCase(texto.Trim().ToLower(EsAr));
        foreach (var enlace in Enlaces)
            d = d.Replace($" {enlace} ", $" {enlace.ToLower(EsAr)} ", StringComparison.Ordinal);
        return d;
    }

    private static string ComoOracion(string texto)
    {
        var d = texto.Trim().ToLower(EsAr);
        return d.Length == 0 ? d : char.ToUpper(d[0], EsAr) + d[1..];
    }

    private static string Normal(string texto)
    {
        var s = new StringBuilder();
        // FormD splits accented letters so the NonSpacingMark filter drops the accents, e.g.
        // "FABRICACIÓN" becomes "FABRICACION". Any whitespace becomes a plain space.
        foreach (var ch in (texto ?? "").Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                s.Append(char.IsWhiteSpace(ch) ? ' ' : ch);
        var d = s.ToString();
        // Collapses runs of spaces so that prefix tests such as "VENTA AL POR MAYOR" still match.
        while (d.Contains("  ", StringComparison.Ordinal))
            d = d.Replace("  ", " ", StringComparison.Ordinal);
        return d;
    }

    /// <summary>
    /// Rubro feeds Rubro(), Opcion is the negocio.actividad option (null for generic services), and
    /// Producto drives the sells answer.
    /// </summary>
    private sealed record Clase(string Rubro, string Opcion, bool Producto);
}
