using System.Diagnostics;
using System.Text.Json;
using Comunes;
using RalbeTia.Sdk.Core;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Registro en disco de los turnos de Selrovik que disparó un usuario y que están corriendo.
/// Si el servidor se reinicia en medio de un turno, el registro queda y
/// `ReanudarTurnosCortados` lo retoma al arrancar.
/// </summary>
public sealed class TurnosEnCurso
{
    /// <summary>
    /// Un turno anotado hace más que esto ya no se retoma.
    /// </summary>
    internal static readonly TimeSpan MaxAntiguedad = TimeSpan.FromHours(6);

    private static string Carpeta =>
        Path.Combine(FuncionesComunes.PUBLIC_PATH, "ralbetia", "en-curso");

    /// <summary>
    /// Anota el turno en curso. Sólo se anotan los turnos disparados por un usuario en una charla,
    /// que no consulten otra empresa ni usen un modelo central.
    /// </summary>
    public void Anotar(AgentTurnRequest turno, OrigenDelTurno origen)
    {
        // Any other kind of turn is silently not recorded, so it will not be resumed after a
        // restart.
        if (origen.Disparo != "usuario" || origen.UsuarioPush <= 0 || string.IsNullOrWhiteSpace(origen.ChatId)
            || origen.Principal.ConsultaOtraEmpresa || origen.ModeloCentral is not null) return;
        try
        {
            Directory.CreateDirectory(Carpeta);
            var registro = new TurnoAnotado(origen.Principal.Alias, origen.Principal.TipoUsuario,
                origen.Principal.Usuario, origen.UsuarioPush, origen.ChatId, origen.ChatTitulo,
                turno.SessionId, turno.Question, DateTimeOffset.UtcNow);
            // One file per turn id; recording the same turn again overwrites the earlier record.
            File.WriteAllText(Archivo(turno.TurnId), JsonSerializer.Serialize(registro));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Selrovik: no se pudo anotar el turno en curso {Turno}", turno.TurnId);
        }
    }

    public void Cerrar(string turnId)
    {
        // Failures are only logged; a record left on disk is treated as cut off at the next start
        // if it is within MaxAntiguedad.
        try { if (File.Exists(Archivo(turnId))) File.Delete(Archivo(turnId)); }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Selrovik: no se pudo borrar el turno en curso {Turno}", turnId);
        }
    }

    /// <summary>
    /// Los turnos que quedaron anotados por un arranque anterior del servidor y no son más viejos
    /// que <see cref="MaxAntiguedad"/>. Los registros de arranques anteriores se borran del disco.
    /// </summary>
    public IReadOnlyList<TurnoAnotado> TomarCortados()
    {
        var cortados = new List<TurnoAnotado>();
        if (!Directory.Exists(Carpeta)) return cortados;

        // StartTime is local time; the DateTimeOffset constructor carries its offset, so the
        // comparison with the UTC Inicio values is correct.
        DateTimeOffset arranque = new(Process.GetCurrentProcess().StartTime);
        // ToList takes a snapshot first because files are deleted while the loop runs.
        foreach (string archivo in Directory.EnumerateFiles(Carpeta, "*.json").ToList())
        {
            bool vigente = false;
            try
            {
                var registro = JsonSerializer.Deserialize<TurnoAnotado>(File.ReadAllText(archivo));
                // Un registro del arranque actual todavía tiene su turno vivo en el proceso.
                vigente = registro is not null && registro.Inicio >= arranque;
                // A record that is cut off but older than MaxAntiguedad is not returned, and it is
                // still deleted.
                if (registro is not null && !vigente && DateTimeOffset.UtcNow - registro.Inicio <= MaxAntiguedad)
                    cortados.Add(registro);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "Selrovik: turno en curso ilegible {Archivo}", archivo);
            }
            finally
            {
                // Unreadable records and records from earlier starts are deleted in every case, so
                // each cut-off turn is returned only once; delete errors are ignored.
                if (!vigente) { try { File.Delete(archivo); } catch { } }
            }
        }
        return cortados;
    }

    private static string Archivo(string turnId)
        => Path.Combine(Carpeta, Path.GetFileName(turnId) + ".json");
}

/// <summary>Lo que hace falta para despertar a Selrovik en la charla donde estaba trabajando.</summary>
public sealed record TurnoAnotado(
    string Alias,
    string TipoUsuario,
    string Usuario,
    int UsuarioNumero,
    string ChatId,
    string? ChatTitulo,
    string SessionId,
    string Pregunta,
    DateTimeOffset Inicio);
