/*
 * A sealed exception that carries only a message.
 */
using System;

namespace SabioAPI.Services.Cubos
{
    public sealed class PivotDemasiadoGrandeException : Exception
    {
        public PivotDemasiadoGrandeException(string mensaje) : base(mensaje)
        {
        }
    }
}
