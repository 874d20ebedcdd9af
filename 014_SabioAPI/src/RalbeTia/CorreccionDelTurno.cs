using System.Collections.Concurrent;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Cuando un grabado ya confirmado por el usuario falla, el aviso le indica al agente que lo resuelva
/// solo y vuelva a grabar en el mismo turno, hasta <see cref="MaxRondas"/> veces; cada ronda usa un
/// turno de aplicación propio. Pasado el tope, el agente tiene que explicárselo al usuario.
/// </summary>
internal static partial class CorreccionDelTurno
{
    private static readonly ConcurrentDictionary<string, Permiso> Turnos = new(StringComparer.Ordinal);
    private static readonly TimeSpan Vida = TimeSpan.FromMinutes(30);

    internal const int MaxRondas = 2;

    private sealed class Permiso
    {
        public int Usadas;
        public DateTime Vence;
    }

    /// <summary>La herramienta pasa por acá antes de aplicar.</summary>
    internal static string TurnoParaAplicar(ToolExecutionContext context)
    {
        // Autonomous runs never use the correction rounds.
        if (!context.Autonomo) return TurnoParaAplicar(context.Emitter.TurnId);

        // Autónomo: un turno aparte, sin rondas de corrección.
        return context.Emitter.TurnId + ":autonomo";
    }

    internal static string TurnoParaAplicar(string turno)
    {
        // An unknown, expired or exhausted turn applies under the plain turn id.
        if (!Turnos.TryGetValue(turno, out var permiso)
            || permiso.Vence < DateTime.UtcNow
            || permiso.Usadas >= MaxRondas)
            return turno;

        // Not atomic: two concurrent applies in the same turn could both read the same count; each
        // call spends one round, e.g. round 1 gives "T:correccion-1".
        permiso.Usadas++;
        return $"{turno}:correccion-{permiso.Usadas}";
    }

    internal static string Indicacion(string turno, string herramienta, string mensaje)
    {
        // Only messages with a line starting with ERROR open a correction round; other messages
        // add nothing.
        if (string.IsNullOrWhiteSpace(mensaje) || !LineaError().IsMatch(mensaje))
            return string.Empty;

        Purgar();
        // The 30-minute window starts at the first error of the turn and is not extended by later
        // errors.
        var permiso = Turnos.GetOrAdd(turno, _ => new() { Vence = DateTime.UtcNow + Vida });

        if (permiso.Usadas >= MaxRondas)
            return "\n\nYa corregiste y regrabaste lo que podías en este turno: contale al usuario qué quedó grabado, qué falló y qué hace falta para resolverlo.";

        return "\n\nEl usuario ya confirmó este grabado. Resolvé vos lo que falló, sin volver a preguntarle: elegí la solución razonable con los datos de la base (un depósito o una sucursal por defecto, otra cuenta del mismo tipo como molde, un dato de prueba si es de prueba), retocá el borrador y volvé a llamar a `" + herramienta + $"` en este mismo turno (podés hasta {MaxRondas} veces). Sólo si arreglarlo cambia lo que el usuario pidió (otra persona, otro importe, borrar algo) frená y preguntale. Al final contale qué cambiaste y por qué.";
    }

    private static void Purgar()
    {
        var ahora = DateTime.UtcNow;
        foreach (var entrada in Turnos)
        {
            // Removing while enumerating is allowed on ConcurrentDictionary.
            if (entrada.Value.Vence < ahora) Turnos.TryRemove(entrada.Key, out _);
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"(^|\n)\s*ERROR\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex LineaError();
}
