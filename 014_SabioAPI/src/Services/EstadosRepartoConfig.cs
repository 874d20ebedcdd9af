/*
 * Turns a parameters record into a delivery-state mapping. A null record, or one whose Boole1 is
 * not true, gives an inactive Config whose codes are all null. Otherwise six optional order and
 * log state codes are read from two decimal fields and four text fields. Config.EstadoPedidoPara
 * then maps a log state code to its order state code.
 */
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Lee y traduce la configuracion de estados de reparto guardada en los parametros.
/// </summary>
internal static class EstadosRepartoConfig
{
    public static Config Leer(ParametrosModel? par)
    {
        if (par == null || par.Boole1 is not true)
            return new Config { Activo = false };

        return new Config
        {
            Activo = true,
            PedidoEnReparto = ParseShort(par.Numer1),
            PedidoEnViaje = ParseShort(par.Numer2),
            PedidoEntregado = ParseShort(par.Memo1),
            LogArmado = ParseShort(par.Texto1),
            LogEnViaje = ParseShort(par.Texto2),
            LogTerminado = ParseShort(par.Memo2),
        };
    }

    private static short? ParseShort(decimal? valor)
    {
        // Zero counts as unset, like null; a value such as 3.7 is truncated to 3.
        if (valor is null or 0)
            return null;
        return (short)valor.Value;
    }

    private static short? ParseShort(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return null;
        // Text that is non-numeric, outside the short range, or zero or negative yields null, so
        // "0" and "" mean the same.
        if (!short.TryParse(valor.Trim(), out short n) || n <= 0)
            return null;
        return n;
    }

    internal sealed class Config
    {
        public bool Activo { get; init; }
        public short? PedidoEnReparto { get; init; }
        public short? PedidoEnViaje { get; init; }
        public short? PedidoEntregado { get; init; }
        public short? LogArmado { get; init; }
        public short? LogEnViaje { get; init; }
        public short? LogTerminado { get; init; }

        public short? EstadoPedidoPara(short estadoLog)
        {
            // Checks run in this order, so if two log codes share a value the earlier mapping
            // wins; null codes never match, so an inactive Config always returns null.
            if (LogArmado == estadoLog) return PedidoEnReparto;
            if (LogEnViaje == estadoLog) return PedidoEnViaje;
            if (LogTerminado == estadoLog) return PedidoEntregado;
            return null;
        }
    }
}
