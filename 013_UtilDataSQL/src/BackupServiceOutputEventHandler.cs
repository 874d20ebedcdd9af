namespace UtilData.SQL
{
    /// <summary>
    /// Aviso de cada línea de salida del servicio de backup del motor.
    /// </summary>
    public delegate void BackupServiceOutputEventHandler(string msg);
}
