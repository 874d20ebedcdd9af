namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El bloque <c>sabio-view</c> de un archivo de la charla, como lo arma también editar_planilla:
/// el tipo ("file"), el nombre del archivo, el detalle que muestra la tarjeta y el id con que se baja.
/// Los nombres van en minúscula porque así los lee la pantalla.
/// </summary>
internal sealed record ViewSpec(string type, string archivo, string detalle, string id);
