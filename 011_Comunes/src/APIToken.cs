/*
 * Plain holder pairing a token string with a date value.
 */
using System;

namespace Comunes
{
    public class APIToken
    {
        public String Token { get; set; }
        public DateTime Fecha { get; set; }
    }
}
