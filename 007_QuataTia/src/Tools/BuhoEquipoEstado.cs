using System;
using QuataTia.DTOs.BuhoV2;

namespace QuataTia.Tools
{
    /// <summary>
    /// Cómo está el equipo <b>ahora</b>. Se CALCULA, no se guarda: con el tiempo envejece sola.
    /// <para>Estados de trabajo más los de fuera de la app, sin señal, sin contacto y <see cref="SinUso"/>,
    /// que sale de la <i>sesión de hoy</i>, no del vivo.</para>
    /// </summary>
    public static class BuhoEquipoEstado
    {
        // Con < 90 s sin contacto aún se asume conectado. Pasado eso: App_Background → FUERA; sin tarea y
        // 30 min o más sin señal → SIN_CONTACTO; si no → SIN_SEÑAL.
        public static readonly TimeSpan Gracia = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Thirty minutes without a signal and no task separates "no contact" from "no signal".
        /// This only applies once the grace period has passed.
        /// </summary>
        public static readonly TimeSpan Apagado = TimeSpan.FromMinutes(30);

        // Códigos (los que entiende la vista).
        public const string Preparando = "preparando";
        /// <summary>
        /// These codes are compared as strings by Trabajando and returned to the view. Renaming one
        /// changes both.
        /// </summary>
        public const string Reponiendo = "reponiendo";
        public const string Contando = "contando";
        public const string Pickeando = "pickeando";
        public const string Consultando = "consultando";
        public const string Libre = "libre";
        public const string SinSenal = "sin-senal";
        public const string Fuera = "fuera";
        public const string SinContacto = "sin-contacto";
        public const string SinUso = "sin-uso";

        /// <summary>
        /// (código, texto por defecto). <paramref name="vivo"/> = el latido de AHORA del equipo (null si no
        /// hay registro); <paramref name="usadoHoy"/> = si tuvo una <i>sesión</i> hoy.
        /// </summary>
        public static (string Codigo, string Texto) Calcular(EquipoVivoBuhoDTO vivo, bool usadoHoy, DateTime ahora)
        {
            // nunca avisó → "sin contacto" si se usó hoy, si no "sin uso hoy".
            if (vivo?.UltimoContacto is null)
                return usadoHoy ? (SinContacto, "Sin contacto") : (SinUso, "Sin uso hoy");

            // A contact time later than ahora gives a negative span, which stays below Gracia and
            // so still counts as in the app.
            var desdeUltimo = ahora - vivo.UltimoContacto.Value;

            // último contacto de un día anterior y sin conexión: hoy no hubo actividad.
            if (vivo.UltimoContacto.Value.Date < ahora.Date && !vivo.Conectado)
                return usadoHoy ? (SinContacto, "Sin contacto") : (SinUso, "Sin uso hoy");

            // pasó la gracia sin conexión: si avisó App_Background está FUERA de la app; sin tarea y pasado
            // el apagado → SIN_CONTACTO; si no → SIN_SEÑAL.
            if (!vivo.Conectado && desdeUltimo >= Gracia)
            {
                // Background is checked first, so a backgrounded handheld reads as out of the app
                // even past Apagado or with no task.
                if (vivo.EnSegundoPlano) return (Fuera, "Fuera de la app");
                // With a task still open the handheld is never reported as no contact, however
                // long it has been silent, only as no signal.
                if (vivo.Tarea is null && desdeUltimo >= Apagado) return (SinContacto, "Sin contacto");
                return (SinSenal, "Sin señal");
            }

            // en la gracia PERO avisó App_Background → está fuera de la app (no "conectado").
            if (vivo.EnSegundoPlano && !vivo.Conectado)
                return (Fuera, "Fuera de la app");

            // En la app (conectado o gracia): lo que hace AHORA.
            switch (vivo.Tarea?.Tipo)
            {
                // A task type outside these four falls through to the screen check, like having no
                // task at all.
                case "pedido": return (Preparando, "Preparando");
                case "reposicion": return (Reponiendo, "Reponiendo");
                case "conteo": return (Contando, "Contando");
                case "pickeo": return (Pickeando, "Pickeando");
                default:
                    // For any known screen the code returned is always Consultando, even when
                    // Consulta reports another state. Only the text comes from Consulta.
                    var cons = Consulta(vivo.Pantalla);
                    return cons is null ? (Libre, "Libre") : (Consultando, cons.Value.Texto);
            }
        }

        /// <summary>
        /// Qué hace cuando está mirando (sin tarea) según su <c>Pantalla</c>: (estado, texto por defecto).
        /// <c>null</c> = no está consultando (libre).
        /// </summary>
        public static (string Codigo, string Texto)? Consulta(string pantalla) => pantalla switch
        {
            "historial" => ("Consultando", "Mirando el historial"),
            "seguimiento" => ("Consultando", "Siguiendo un pedido"),
            "donde" => ("Consultando", "Consultando dónde hay"),
            "posicion" => ("Consultando", "Viendo una posición"),
            "movimientos" => ("Consultando", "Mirando movimientos"),
            "articulos" => ("Editando", "Editando un artículo"),
            "escaneo" => ("Consultando", "Escaneando"),
            "productividad" => ("Consultando", "Mirando la productividad"),
            "consulta" => ("Consultando", "En una consulta"),
            _ => null,
        };

        /// <summary>
        /// Minutos que lleva con el pedido abierto SIN moverlo, para el aviso de "pedido olvidado": desde la
        /// última acción o, si no hay, desde el inicio de la tarea. <c>null</c> si no preparaba.
        /// </summary>
        public static double? MinutosQuieto(EquipoVivoBuhoDTO vivo, DateTime ahora)
        {
            var t = vivo?.Tarea;
            // Only order preparation ("pedido") counts as forgotten. Restocking, counting and
            // picking return null.
            if (t is null || t.Tipo != "pedido") return null;
            // The idle count restarts at each action. Without one it runs from when the task
            // began.
            var desde = t.UltimaAccion ?? t.Desde;
            var m = (ahora - desde).TotalMinutes;
            // A reference time after ahora is clamped to 0 so the warning never sees negative
            // minutes.
            return m < 0 ? 0 : m;
        }

        /// <summary>¿Es un estado de "trabajando"? FUERA/SIN_SEÑAL/SIN_CONTACTO/SIN_USO no.</summary>
        public static bool Trabajando(string codigo) =>
            codigo == Preparando || codigo == Reponiendo || codigo == Contando || codigo == Pickeando || codigo == Consultando || codigo == Libre;
    }

}
