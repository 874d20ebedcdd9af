using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    // Personaliza el texto del aviso para cada destinatario. Las variables {nombre}, {codigo},
    // {saldo}, {periodo} y los datos propios del destinatario se reemplazan por sus valores; lo
    // demás se deja tal cual.
    public static class AutomatizacionVariables
    {
        // Formato argentino para el código y el saldo.
        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

        // Copia de la config con asunto y mensaje ya reemplazados para ese destinatario. El
        // período es el turno si la plantilla no usa período, o el rango resuelto si lo usa.
        public static AutomatizacionConfigDTO Personalizar(AutomatizacionConfigDTO config, AutomatizacionDestinatario d, DateTime turno)
        {
            // Round trip through JSON gives an independent copy, so replacing texts never alters
            // the shared config; if reading back yields null, an empty config is used.
            var copia = AutomatizacionJson.Leer<AutomatizacionConfigDTO>(AutomatizacionJson.Escribir(config))
                        ?? new AutomatizacionConfigDTO();

            var (inicio, fin) = CuboEnvioAgenda.Rango(config, turno);
            // Without a period the run date is used; a one-day range shows one date, e.g.
            // 01/03/2025, otherwise "01/03/2025 al 31/03/2025".
            var periodo = !AutomatizacionReglas.UsaPeriodo(config)
                ? $"{turno:dd/MM/yyyy}"
                : inicio == fin ? $"{inicio:dd/MM/yyyy}" : $"{inicio:dd/MM/yyyy} al {fin:dd/MM/yyyy}";

            copia.Asunto = Reemplazar(config.Asunto, d, periodo);
            copia.Mensaje = Reemplazar(config.Mensaje, d, periodo);

            return copia;
        }

        public static string Reemplazar(string texto, AutomatizacionDestinatario d, string periodo)
        {
            // Text with no brace cannot hold a variable, so it is returned unchanged, including
            // null or empty.
            if (string.IsNullOrEmpty(texto) || !texto.Contains('{'))
                return texto;

            // Matching ignores case, so {Nombre} is also replaced; a null balance becomes an empty
            // string.
            texto = texto.Replace("{nombre}", d.Nombre, StringComparison.OrdinalIgnoreCase)
                         .Replace("{codigo}", d.Codigo.ToString(Ar), StringComparison.OrdinalIgnoreCase)
                         .Replace("{saldo}", d.Saldo?.ToString("C2", Ar) ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                         .Replace("{periodo}", periodo, StringComparison.OrdinalIgnoreCase);

            // Recipient data is replaced after the fixed variables, so a key named like one of
            // them finds nothing left to replace.
            foreach (var (clave, valor) in d.Datos ?? new Dictionary<string, string>())
            {
                texto = texto.Replace("{" + clave + "}", valor, StringComparison.OrdinalIgnoreCase);
            }

            return texto;
        }
    }
}
