namespace SabioAPI.RalbeTia.Documentos;

/// <summary>Alineaciones posibles para los textos en la hoja.</summary>
public enum Alineacion
{
    /// <summary>
    /// Order left, centre, right. Code that stores or compares the numeric values depends on it.
    /// </summary>
    Izquierda,
    Centro,
    Derecha
}
