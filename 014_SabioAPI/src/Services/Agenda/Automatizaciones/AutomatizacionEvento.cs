namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Lo que sucedió en una grabación o falla que el motor revisa contra las automatizaciones prendidas.
/// Inmutable: se arma al registrar el log y se entrega a la cola.
/// </summary>
/// <param name="Alias">Empresa en la que sucedió (la clave de conexión).</param>
/// <param name="Cuando">Instante del log.</param>
/// <param name="Oido">Qué clase de evento lo originó (grabación o falla).</param>
/// <param name="Usuario">Quién lo hizo.</param>
/// <param name="Caso">Sistema.Fun, el código del proceso que generó el log.</param>
/// <param name="Tabla">Tabla que se grabó o que causó la falla.</param>
/// <param name="Operacion">Insert, Update, Delete, Select.</param>
/// <param name="Clave">División, número del registro, fragmento de la llave.</param>
/// <param name="Texto">Línea de texto del log, cuando lo lleva (sobre todo en una falla).</param>
/// <param name="Datos">
/// Los datos completos tal como los mandó el llamador, en su nombre original, con su propia
/// capitalización.
/// </param>
public sealed record AutomatizacionEvento(
    string Alias,
    DateTime Cuando,
    string Oido,
    short Usuario,
    string Caso = null,
    string Tabla = null,
    string Operacion = null,
    string Clave = null,
    string Texto = null,
    IReadOnlyDictionary<string, object>? Datos = null);
