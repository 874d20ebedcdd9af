using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground;

/// Lo que un paso de un trabajo largo ve del motor: sus datos, su carpeta y su avance.
public sealed class ContextoPaso
{
    private readonly PlaygroundMotor _motor;
    private readonly PlaygroundMotor.Guardado _guardado;
    private readonly PlaygroundPasoDTO _paso;
    private readonly PlaygroundTrabajos.Avance _avance;
    private DateTime _ultimoGuardado = DateTime.MinValue;

    internal ContextoPaso(PlaygroundMotor motor, PlaygroundMotor.Guardado guardado, PlaygroundPasoDTO paso, PlaygroundTrabajos.Avance avance)
    {
        _motor = motor;
        _guardado = guardado;
        _paso = paso;
        _avance = avance;
    }

    public PlaygroundTrabajoLargoDTO Trabajo => _guardado.Trabajo;

    public string Carpeta => _motor.Carpeta(Trabajo.Id);

    public string? Dato(string clave) => _motor.Leer(_guardado, clave);

    public void Anotar(string clave, string valor) => _motor.Anotar(_guardado, clave, valor);

    /// El avance del paso, y el del trabajo entero: los pasos hechos más la fracción del actual.
    public void Avance(string texto, int? porcentaje = null)
    {
        _paso.Detalle = texto;
        _paso.Porcentaje = porcentaje;

        var total = Trabajo.Pasos.Count;
        var hechos = Trabajo.Pasos.Count(p => p.Estado == "hecho");
        // Whole-job progress is the finished steps plus the current step's fraction, scaled to the
        // step count. For example, 4 steps with 1 done and 50 here give (1 + 0.5) × 100 / 4 =
        // 37.5, truncated to 37. With no steps it stays null.
        int? general = total != 0
            ? (int)((hechos + porcentaje.GetValueOrDefault() / 100d) * 100d / total)
            : null;

        _avance.Paso(_paso.Titulo + ": " + texto, general);

        // No se graba a disco más de una vez por segundo.
        if (DateTime.UtcNow - _ultimoGuardado > TimeSpan.FromSeconds(1))
        {
            // Starting from MinValue, the first call always saves. Later calls within the second
            // only update memory and the live progress.
            _ultimoGuardado = DateTime.UtcNow;
            _motor.Guardar(_guardado);
        }
    }

    public void Bitacora(string texto) => _motor.Bitacora(Trabajo.Id, _paso.Titulo + ": " + texto);

    /// Corta el trabajo al terminar este paso, con el estado y el motivo dados.
    public void Detener(string estado, string motivo) => Detenido = (estado, motivo);

    /// <summary>
    /// Read by the engine only after the step ends and is marked done, so resuming starts at the
    /// next step.
    /// </summary>
    internal (string Estado, string Motivo)? Detenido { get; private set; }
}
