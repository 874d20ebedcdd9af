using System.Collections.Generic;
using System.Linq;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// Los tipos de base del playground: las demos y las que se arman a partir de un cliente.
    /// </summary>
    public static class PlaygroundTipos
    {
        /// <summary>
        /// These strings are what Normalizar returns and what the switches below compare against,
        /// so changing one changes stored and compared values together.
        /// </summary>
        public const string Demo = "demo";
        public const string Investigacion = "investigacion";
        public const string Copia = "copia";
        public const string Corte = "corte";
        public const string Migracion = "migracion";
        public const string Preparacion = "preparacion";

        /// <summary>Los tipos que se arman a partir de un cliente.</summary>
        public static readonly IReadOnlyList<string> DeClientes = new[]
        {
            Investigacion, Copia, Corte, Migracion, Preparacion,
        };

        /// <summary>
        /// Los de cliente se validan contra esta lista; un tipo vacío o desconocido queda en demo.
        /// </summary>
        public static bool EsDeCliente(string tipo) =>
            DeClientes.Contains(Normalizar(tipo));

        /// <summary>
        /// Trims and lowercases, then maps anything that is neither demo nor a client type to demo;
        /// null, empty and unknown values all become "demo", so callers never see an unlisted type.
        /// </summary>
        public static string Normalizar(string? tipo)
        {
            // A null tipo is treated as empty here, which then falls through to demo. Example: "
            // Copia " becomes "copia", "xyz" becomes "demo".
            var t = (tipo ?? "").Trim().ToLowerInvariant();
            return t != Demo && !DeClientes.Contains(t) ? Demo : t;
        }

        /// <summary>La etiqueta del tipo de base.</summary>
        public static string Nombre(string? tipo) => Normalizar(tipo) switch
        {
            Investigacion => "Para investigar",
            Copia => "Copia de trabajo",
            Corte => "Corte histórico",
            Migracion => "Migración",
            Preparacion => "Preparación de base",
            _ => "Demo",
        };

        /// <summary>
        /// El nombre de la base cuando nadie escribió uno: "Copia de ...", "Migración de ...", y así;
        /// un corte lleva el nombre del origen.
        /// </summary>
        public static string NombreDeBase(string? tipo, string? origen) => Normalizar(tipo) switch
        {
            Corte => origen!,
            Investigacion => "Investigación de " + origen,
            Migracion => "Migración de " + origen,
            Preparacion => "Preparación de " + origen,
            _ => "Copia de " + origen,
        };

        /// <summary>El nombre del grupo en el panel.</summary>
        public static string Plural(string? tipo) => Normalizar(tipo) switch
        {
            Investigacion => "Para investigar",
            Copia => "Copias de trabajo",
            Corte => "Cortes históricos",
            Migracion => "Migraciones",
            Preparacion => "Preparación",
            _ => "Demos",
        };
    }
}
