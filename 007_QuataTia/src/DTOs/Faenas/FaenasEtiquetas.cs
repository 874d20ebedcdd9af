/*
 * Turns the short codes stored on faena records into Spanish display labels, using one pure static
 * switch per code family. Each string mapper returns the code itself when it isn't listed and an
 * empty string for null, so a caller can bind the result straight to a view.
 */
namespace QuataTia.DTOs.Faenas;

public static class FaenasEtiquetas
{
    public static string Presentacion(string? codigo) => codigo switch
    {
        "M" => "Medias enteras",
        "Q" => "Cuarteado",
        "C" => "Costillar",
        "P" => "Pulpas Ciclo II",
        "H" => "Care c/Hueso",
        "S" => "Care s/Hueso",
        _ => codigo ?? string.Empty
    };

    /// <summary>
    /// Lists the same codes as Presentacion except "S", which falls through and comes back as "S"
    /// itself.
    /// </summary>
    public static string CategoriaColgada(string? codigo) => codigo switch
    {
        "M" => "Medias enteras",
        "Q" => "Cuarteado",
        "C" => "Costillar",
        "H" => "Care c/Hueso",
        "P" => "Pulpas Ciclo II",
        _ => codigo ?? string.Empty
    };

    public static string Familia(string? codigo) => codigo switch
    {
        "G" => "Colgado",
        "J" => "Cajas",
        _ => codigo ?? string.Empty
    };

    /// <summary>
    /// Dia 1 maps to Lunes and 7 to Domingo; 0, 8 or a negative value gives "-".
    /// </summary>
    public static string Dia(int dia) => dia switch
    {
        1 => "Lunes",
        2 => "Martes",
        3 => "Miércoles",
        4 => "Jueves",
        5 => "Viernes",
        6 => "Sábado",
        7 => "Domingo",
        _ => "-"
    };

    /// <summary>
    /// Both "4" and "A" yield the label "Anulada"; an unlisted code such as "X" comes back as "X".
    /// </summary>
    public static string EstadoFaena(string? codigo) => codigo switch
    {
        "1" => "Carga inicio",
        "2" => "Audi. kilos",
        "3" => "Audi. fact.",
        "4" => "Anulada",
        "B" => "Borrador",
        "P" => "En proceso",
        "C" => "Cerrada",
        "A" => "Anulada",
        _ => codigo ?? string.Empty
    };

    public static string NivelFraccionado(string? codigo) => codigo switch
    {
        "N1" => "Anatómico",
        "N2" => "Porcionado",
        "N3" => "Feteado",
        _ => codigo ?? string.Empty
    };

    public static string TipoFactura(string? codigo) => codigo switch
    {
        "H" => "Hacienda",
        "P" => "Flete primario",
        "F" => "Frigorífico",
        "E" => "Flete de entrega",
        _ => codigo ?? string.Empty
    };

    public static string ConceptoFactura(string? codigo) => codigo switch
    {
        "F" => "Faena",
        "C" => "Cuarteo",
        "M" => "Mano de obra",
        "B" => "Bolsas",
        "J" => "Cajas",
        "E" => "Flete de entrega",
        _ => codigo ?? string.Empty
    };
}
