/*
 * Defines the states of a long-running job and the job itself. PlaygroundEstadoTrabajo holds the
 * state strings plus two checks. SeRetoma is true for pausado, interrumpido, fallido and
 * no_cuadra, and Final is true for terminado and cancelado, so en_cola and corriendo fall in
 * neither. PlaygroundTrabajoLargoDTO carries the job's identity, state, steps and parameters, plus
 * a cut or a migration result.
 */
using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.Playground
{
    /// <summary>Estados del trabajo.</summary>
    public static class PlaygroundEstadoTrabajo
    {
        public const string EnCola = "en_cola";
        public const string Corriendo = "corriendo";
        public const string Pausado = "pausado";
        public const string Interrumpido = "interrumpido";
        public const string Fallido = "fallido";
        public const string NoCuadra = "no_cuadra";
        public const string Terminado = "terminado";
        public const string Cancelado = "cancelado";

        /// <summary>Estados a los que se puede volver a arrancar.</summary>
        public static bool SeRetoma(string estado) =>
            estado == Pausado || estado == Interrumpido || estado == Fallido || estado == NoCuadra;

        /// <summary>
        /// Both checks compare with exact, case-sensitive equality, so "Terminado" in capitals is
        /// neither final nor resumable.
        /// </summary>
        public static bool Final(string estado) =>
            estado == Terminado || estado == Cancelado;
    }

    /// <summary>
    /// Un trabajo que se queda corriendo solo, y lo que hizo con su tiempo.
    /// </summary>
    public class PlaygroundTrabajoLargoDTO
    {
        public string Id { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string Titulo { get; set; } = string.Empty;
        public string Origen { get; set; } = string.Empty;
        public string Creador { get; set; } = string.Empty;
        public DateTime Creado { get; set; }
        /// <summary>
        /// A new job starts in en_cola.
        /// </summary>
        public string Estado { get; set; } = PlaygroundEstadoTrabajo.EnCola;
        public List<PlaygroundPasoDTO> Pasos { get; set; } = new();

        /// <summary>
        /// Parameter keys ignore case, so "Fecha" and "fecha" name the same entry.
        /// </summary>
        public Dictionary<string, string> Parametros { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        public PlaygroundCorteResultadoDTO? Resultado { get; set; }
        public PlaygroundMigracionResultadoDTO? Migracion { get; set; }

        /// <summary>
        /// Por qué terminó así.
        /// </summary>
        public string? Error { get; set; }

        /// <summary>
        /// This nullable text property is separate from the EnCola state constant, even though they
        /// share the name.
        /// </summary>
        public string? EnCola { get; set; }
    }
}
