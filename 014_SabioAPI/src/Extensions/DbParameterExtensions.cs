using System.Text.Json;

namespace SabioAPI.Extensions
{
    /// <summary>
    /// Conversion de los valores que llegan del cliente a tipos nativos para el driver de BD
    /// </summary>
    public static class DbParameterExtensions
    {
        /// <summary>
        /// Desenvuelve los <see cref="JsonElement"/> que deja la deserializacion a tipos
        /// nativos para el driver de BD; cualquier otro valor se devuelve tal cual.
        /// </summary>
        /// <param name="valor">Valor que puede ser JsonElement u otro tipo</param>
        /// <returns>Valor desenvuelto como object</returns>
        public static object? UnwrapForDb(this object? valor)
        {
            if (valor is JsonElement je)
            {
                // JSON values are turned into types the database driver accepts.
                return je.ValueKind switch
                {
                    JsonValueKind.Undefined => null,
                    JsonValueKind.Null => null,
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => je.TryGetInt64(out long l) ? l : (je.TryGetDouble(out double d) ? d : je.GetRawText()),
                    JsonValueKind.String => je.GetString(),
                    _ => je.GetRawText()
                };
            }
            return valor;
        }
    }
}
