/*
 * Fixed string tables for automation events. They hold the listener kinds, the codes of the system
 * cases that can trigger a rule, a long description and a short display name for each code, and
 * three row-operation names. The case constants and both dictionaries share the same nineteen
 * codes. The dictionary keys are written as literals, not through the constants, so changing a
 * code means editing it in all three places. Lookups use the default case-sensitive ordinal string
 * comparer, and the indexer throws KeyNotFoundException for an unknown code, while TryGetValue
 * returns false.
 */
using System.Collections.Generic;

namespace QuataTia.DTOs.Agenda
{
    public static class AutomatizacionOido
    {
        /// <summary>
        /// Listener kinds, in lower case; Grabacion is the default for
        /// AutomatizacionEventoDTO.Oido.
        /// </summary>
        public const string Grabacion = "grabacion";
        public const string Falla = "falla";
        public const string Tabla = "tabla";

        // Los casos de uso que el sistema sabe pescar solo, cada uno mira una tabla y un
        // string dentro de un campo (Contiene). Le explica al asistente qué rama puede
        // armar como «Cuando pase…» sin que el cliente tenga que saber el nombre del string.
        public const string CasoFalla = "FALLOGRABA";
        /// <summary>
        /// Every code here is at most ten characters long; "FALLOGRABA" and "CRMENCUEST", for
        /// example, are exactly ten.
        /// </summary>
        public const string CasoIngreso = "INGRESO";
        public const string CasoIngresoFallido = "INGRESOMAL";
        /// <summary>
        /// By their descriptions, CLAVEUSADA and CLAVEMAL both put the parameter in PKTEXT, while
        /// of the two login cases only INGRESO names the columns it fills.
        /// </summary>
        public const string CasoClaveUsada = "CLAVEUSADA";
        public const string CasoClaveFallida = "CLAVEMAL";
        public const string CasoAvisoAceptado = "AVISOACEPT";
        public const string CasoErrorPortal = "ERRPORTAL";
        public const string CasoMailNuevo = "MAILNUEVO";
        public const string CasoMailSinPermiso = "MAILSINPER";
        public const string CasoTiendanubePedido = "TNPEDIDO";
        public const string CasoTiendanubeError = "TNERROR";
        public const string CasoWhatsAppMensaje = "WAMENSAJE";
        public const string CasoWhatsAppFalla = "WAFALLA";
        public const string CasoSelrovikVoto = "HAYEKVOTO";
        public const string CasoCupoIa = "CUPOIA";
        public const string CasoSelrovikFalla = "HAYEKFALLA";
        public const string CasoBuhoEquipo = "BUHOEQUIPO";
        public const string CasoCrmEncuesta = "CRMENCUEST";
        public const string CasoProcesoFalla = "PROCESOMAL";

        /// <summary>
        /// The descriptions name the columns that carry each case's data: PKTEXT, OBSERV and
        /// PKNUME. For example, a CRMENCUEST row keeps its 1-to-5 score in PKNUME.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> CasosDelSistema = new Dictionary<string, string>
        {
            ["FALLOGRABA"] = "una grabación que falló (pantalla en PKTEXT; error y lo que se quiso grabar en OBSERV)",
            ["INGRESO"] = "un ingreso al sistema (por dónde en PKTEXT; IP y dispositivo en OBSERV)",
            ["INGRESOMAL"] = "un ingreso que no pudo (clave incorrecta o usuario deshabilitado)",
            ["CLAVEUSADA"] = "un aviso pasado con clave al grabar (el parámetro de la clave en PKTEXT)",
            ["CLAVEMAL"] = "una clave de autorización mal tipeada o bloqueada (el parámetro en PKTEXT)",
            ["AVISOACEPT"] = "un aviso aceptado al grabar (el aviso en PKTEXT)",
            ["ERRPORTAL"] = "una pantalla del portal que se cayó (la pantalla en PKTEXT; el error en OBSERV)",
            ["MAILNUEVO"] = "un mail que entró (el dominio del remitente en PKTEXT; de quién, asunto, buzón y link en OBSERV; a nombre del dueño del buzón)",
            ["MAILSINPER"] = "una cuenta de mail que perdió el permiso",
            ["TNPEDIDO"] = "un pedido que entró de Tiendanube (el número en PKTEXT)",
            ["TNERROR"] = "algo de Tiendanube que falló sin reintento, o la tienda suspendida o desconectada (qué hacer en OBSERV)",
            ["WAMENSAJE"] = "un mensaje de WhatsApp o redes que entró al CRM (de quién y el texto en OBSERV)",
            ["WAFALLA"] = "un WhatsApp que rebotó o la cuenta de WhatsApp desconectada",
            ["HAYEKVOTO"] = "un 👎 a una respuesta de Selrovik (con el comentario)",
            ["HAYEKFALLA"] = "un turno de Selrovik que falló (el error en OBSERV)",
            ["CUPOIA"] = "el cupo de IA del mes al 80 % o agotado",
            ["BUHOEQUIPO"] = "un equipo de Búho con poca batería o desconectado (el equipo en PKTEXT)",
            ["CRMENCUEST"] = "una encuesta de cierre de un ticket del CRM (el puntaje del 1 al 5 en PKNUME)",
            ["PROCESOMAL"] = "un proceso de fondo que falló: backup, Mercado Libre (cuál en PKTEXT)"
        };

        /// <summary>
        /// Upper case, like the column names in the descriptions, unlike the lower-case Oido
        /// values.
        /// </summary>
        public const string ColumnaAvisar = "AVISAR";

        // Por el lado del qué pasó: la fila recién entró, cambió, o se borró.
        public static readonly string[] Operaciones = { "alta", "cambio", "baja" };

        // El nombre bonito del caso, para contárselo a la gente: en el historial, en la
        // bandeja. «Algo cambió en LOGGS1» no le dice nada a nadie.
        public static readonly IReadOnlyDictionary<string, string> NombresDelSistema = new Dictionary<string, string>
        {
            ["FALLOGRABA"] = "una grabación que falló",
            ["INGRESO"] = "un ingreso al sistema",
            ["INGRESOMAL"] = "un ingreso fallido",
            ["CLAVEUSADA"] = "un aviso pasado con clave",
            ["CLAVEMAL"] = "una clave de autorización mal tipeada",
            ["AVISOACEPT"] = "un aviso aceptado al grabar",
            ["ERRPORTAL"] = "una pantalla del portal que se cayó",
            ["MAILNUEVO"] = "un mail que entró",
            ["MAILSINPER"] = "una cuenta de mail sin permiso",
            ["TNPEDIDO"] = "un pedido de Tiendanube",
            ["TNERROR"] = "un problema con Tiendanube",
            ["WAMENSAJE"] = "un mensaje de WhatsApp",
            ["WAFALLA"] = "un problema con WhatsApp",
            ["HAYEKVOTO"] = "un 👎 a Selrovik",
            ["HAYEKFALLA"] = "un turno de Selrovik que falló",
            ["CUPOIA"] = "un aviso del cupo de IA",
            ["BUHOEQUIPO"] = "un equipo de Búho con poca batería o sin señal",
            ["CRMENCUEST"] = "una respuesta a la encuesta de cierre del CRM",
            ["PROCESOMAL"] = "un proceso de fondo que falló"
        };
    }
}
