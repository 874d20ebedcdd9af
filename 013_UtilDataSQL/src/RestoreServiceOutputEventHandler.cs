namespace UtilData.SQL
{
    /// <summary>
    /// Aviso de cada línea de salida del servicio de restore del motor.
    /// </summary>
    public delegate void RestoreServiceOutputEventHandler(string msg);
}
