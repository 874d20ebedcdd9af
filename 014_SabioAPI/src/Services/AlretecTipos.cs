using System.Data;
using System.Data.Common;

namespace SabioAPI.Services;

/// <summary>Estado de la sesión de base antes de reintentar una unidad de trabajo.</summary>
public static class AlretecTipos
{
    /// <summary>
    /// Descarta las tablas temporales de la sesión (PostgreSQL DISCARD TEMP) si la conexión está
    /// abierta, para que cada intento de la estrategia de reintento parta del mismo estado.
    /// Una conexión cerrada no tiene temporales que limpiar.
    /// </summary>
    public static void ResetearTemporales(DbConnection conexion)
    {
        if (conexion.State != ConnectionState.Open) return;
        using DbCommand cmd = conexion.CreateCommand();
        cmd.CommandText = "DISCARD TEMP";
        cmd.ExecuteNonQuery();
    }
}
