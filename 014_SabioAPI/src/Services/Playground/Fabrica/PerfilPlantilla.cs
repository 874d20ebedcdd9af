using System;
using System.Collections.Generic;
using System.Linq;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// Traducción de las respuestas abiertas a entender por parte de la
/// fábrica: deducir un perfil cualquiera a partir de lo que dijo,
/// y describir en lenguaje del usuario lo que realmente quedó armado.
/// </summary>
public static class PerfilPlantilla
{
    /// <summary>
    /// Derives a profile name from the survey answers alone, with no input beyond the dictionary. A
    /// missing key adds no trait and falls through to "Comercio", so an empty dictionary yields
    /// plain "Comercio".
    /// </summary>
    public static string Deducir(IReadOnlyDictionary<string, string> r)
    {
        var rasgos = new List<string>();
        if (Tiene(r, "stock.logistica", "Picking con colector")) rasgos.Add("picking");
        if (r.GetValueOrDefault("stock.lotes") == "Sí") rasgos.Add("lotes");
        if (r.GetValueOrDefault("stock.series") == "Sí") rasgos.Add("series");

        // Qué se hace, mirando el rubro.
        string actividad =
            Tiene(r, "negocio.actividad", "Fabricación") ? "Fábrica" :
            Tiene(r, "negocio.actividad", "Distribución mayorista") ? "Distribuidora mayorista" :
            Tiene(r, "negocio.actividad", "Venta minorista") ? "Comercio minorista" :
            Tiene(r, "negocio.actividad", "Servicio técnico") ? "Servicio técnico" :
            r.GetValueOrDefault("negocio.vende") == "Servicios" ? "Empresa de servicios" :
            "Comercio";
        // With no traits the activity stands alone and the "con" clause is dropped.
        if (rasgos.Count == 0) return actividad;
        return $"{actividad} con {Unir(rasgos)}";
    }

    /// <summary>El perfil con el que se armó: el elegido o, si no hubo,
    /// el que sale de lo que se dijo.</summary>
    public static string De(PlaygroundPlantillaClienteDTO p) =>
        !string.IsNullOrWhiteSpace(p.Perfil) ? p.Perfil.Trim() : Deducir(p.Relevamiento);

    /// <summary>Lo que quedó armado, sin el vocabulario del técnico.</summary>
    public static string Descripcion(PlaygroundPlantillaClienteDTO p)
    {
        var r = p.Relevamiento;
        var rasgos = new List<string>();

        var circuito = r.GetValueOrDefault("ventas.circuito");
        if (!string.IsNullOrEmpty(circuito))
        {
            // Multi-choice answers are stored as one ';'-separated string. Empty entries are
            // dropped, so "A; ;B" counts as 2 circuits.
            var partes = circuito.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A value made only of separators leaves no parts and adds nothing.
            if (partes.Length > 0)
                rasgos.Add(partes.Length > 1
                    ? $"{partes.Length} circuitos de venta ({string.Join(", ", partes)})"
                    : partes[0]);
        }
        if (p.Comprobantes > 0) rasgos.Add($"{p.Comprobantes} comprobantes de muestra");
        // Series is the one trait that is always stated, even when absent.
        rasgos.Add(r.GetValueOrDefault("stock.series") == "Sí" ? "con series" : "sin series");
        if (r.GetValueOrDefault("stock.lotes") == "Sí") rasgos.Add("lotes");

        // A missing or non-numeric answer counts as 0, so only two or more deposits are mentioned.
        var depos = Numero(r, "stock.depositos");
        if (depos > 1) rasgos.Add($"{depos} depósitos");

        var listas = Numero(r, "precios.listas");
        if (listas > 1) rasgos.Add($"{listas} listas");

        if (Tiene(r, "negocio.canales", "Tienda web B2B")) rasgos.Add("tienda B2B");
        if (Tiene(r, "negocio.actividad", "Importación")) rasgos.Add("importa");

        if (p.Articulos > 0) rasgos.Add($"{p.Articulos} artículos reales ({p.ConFoto} con foto)");

        return string.Join(" · ", rasgos);
    }

    // ---- helpers ----

    private static bool Tiene(IReadOnlyDictionary<string, string> r, string id, string opcion)
        => r.TryGetValue(id, out var v) && v.Split(';').Any(x => x.Trim() == opcion);

    private static long Numero(IReadOnlyDictionary<string, string> r, string id)
        => long.TryParse(r.GetValueOrDefault(id), out var n) ? n : 0;

    /// <summary>
    /// Joins the last trait with "y": ["picking","lotes","series"] becomes "picking, lotes y
    /// series". Callers pass at least one item.
    /// </summary>
    private static string Unir(List<string> rasgos)
        => rasgos.Count == 1 ? rasgos[0] : $"{string.Join(", ", rasgos.Slice(0, rasgos.Count - 1))} y {rasgos[^1]}";
}
