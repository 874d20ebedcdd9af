using Comunes;
using FirebirdSql.Data.FirebirdClient;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UtilData.SQL
{
    /// <summary>
    /// Vigilante de las conexiones
    /// </summary>
    public static class VigilanteConexion
    {
        /// <summary>
        /// Cada cuanto se revisa si alguna operacion paso su maxima tolerancia sin avances
        /// </summary>
        const int SegundosEntreRevisiones = 5;

        /// <summary>
        /// Que tanto tiempo se espera a que el firebird responda antes de declarar caido el canal de la sonda
        /// </summary>
        const int SegundosSonda = 20;

        /// <summary>
        /// Entre una sonda y la siguiente, mientras la colgada siga igual
        /// </summary>
        const int SegundosEntreSondas = 60;

        /// <summary>
        /// Largo maximo de la descripcion, es parte de cada mensaje que llega al log
        /// </summary>
        const int LargoMaximoDescripcion = 300;

        /// <summary>
        /// Cuenta las sentencias activas de las conexiones de este proceso, sin contar la de la sonda
        /// </summary>
        const string ConsultaActividad = "SELECT COUNT(*) FROM MON$STATEMENTS S JOIN MON$ATTACHMENTS A ON A.MON$ATTACHMENT_ID = S.MON$ATTACHMENT_ID WHERE A.MON$REMOTE_PID = @PID AND S.MON$STATE = 1 AND S.MON$ATTACHMENT_ID <> CURRENT_CONNECTION";

        /// <summary>
        /// Para el candado de las listas de operaciones
        /// </summary>
        static readonly object candado = new object();

        /// <summary>
        /// Todas las operaciones todavia en curso
        /// </summary>
        static readonly List<Operacion> enCurso = new List<Operacion>();

        /// <summary>
        /// Las que se avisaron que estaban pegadas y despues terminaron, para avisar que se destrabaron
        /// </summary>
        static readonly List<Operacion> destrabadas = new List<Operacion>();

        /// <summary>
        /// logger de la dll
        /// </summary>
        static readonly Lazy<Serilog.ILogger> registro = new Lazy<Serilog.ILogger>(() => MyLogger.logger);

        /// <summary>
        /// Hilo que revisa si alguna operacion paso su maxima tolerancia sin avances
        /// </summary>
        static Thread hiloRevision;

        /// <summary>
        /// 0 quiere decir que no se tiene que vigilar
        /// </summary>
        static volatile int segundosSinAvance;

        /// <summary>
        /// Se llama con los segundos sin avances cuando se declara colgada alguna operacion
        /// </summary>
        static Action<int> alCongelarse;

        /// <summary>
        /// Activa la vigilancia con la tolerancia dada y arranca el hilo de revision si todavia no existe
        /// </summary>
        public static void Activar(int segundos, Action<int> avisar)
        {
            lock (candado)
            {
                // Calling Activar again replaces the callback and the tolerance but never starts a
                // second review thread.
                alCongelarse = avisar;
                segundosSinAvance = segundos;

                if (hiloRevision == null)
                {
                    hiloRevision = new Thread(BucleRevision)
                    {
                        IsBackground = true,
                        Name = "UtilData.vigilante"
                    };
                    hiloRevision.Start();
                }
            }
        }

        /// <summary>
        /// Por si la tolerancia llega despues y ya es tarde para que Activar la alcance a usar
        /// </summary>
        public static void FijarTolerancia(int segundos)
        {
            // A zero or negative value is ignored, and the tolerance cannot be set before Activar
            // has turned watching on.
            if (segundosSinAvance > 0 && segundos > 0)
            {
                segundosSinAvance = segundos;
            }
        }

        #region operaciones

        /// <summary>
        /// Se marca al principio de una operacion que se pueda colgar, y se cierra con el using cuando termina
        /// </summary>
        /// <param name="descripcion">es parte del mensaje que llega al log</param>
        /// <param name="cadenaConexion">de donde se saca el canal de la sonda cuando se pega</param>
        /// <param name="avance">si se da, cuenta cuanto de la operacion va hecho; si el valor cambia se toma como avance</param>
        public static IDisposable Inicio(string descripcion, string cadenaConexion, Func<int> avance = null)
        {
            // The tolerance is copied when the operation starts, so later changes through
            // FijarTolerancia only affect operations started afterwards.
            int tolerancia = segundosSinAvance;
            if (tolerancia <= 0)
            {
                // Null is returned when watching is off; a using statement accepts a null
                // resource, so callers need no check.
                return null;
            }

            var operacion = new Operacion(descripcion, cadenaConexion, tolerancia, avance);
            lock (candado)
            {
                enCurso.Add(operacion);
            }
            return operacion;
        }

        /// <summary>
        /// La llama el Dispose de la operacion cuando sale del using, sea por donde sea que haya salido
        /// </summary>
        static void Terminar(Operacion operacion)
        {
            lock (candado)
            {
                enCurso.Remove(operacion);
                // Only operations already reported as hung are queued, so the recovery message is
                // logged only for those.
                if (operacion.Avisada)
                {
                    operacion.TerminoEn = DateTime.UtcNow;
                    destrabadas.Add(operacion);
                }
            }
        }

        #endregion

        #region revision

        /// <summary>
        /// El hilo que esta todo el tiempo preguntando por las operaciones
        /// </summary>
        static void BucleRevision()
        {
            while (true)
            {
                // The sleep comes first, so the first review happens 5 seconds after activation.
                Thread.Sleep(SegundosEntreRevisiones * 1000);
                try
                {
                    Revisar();
                }
                catch (Exception e)
                {
                    // Any error in a round is logged and the loop carries on; an exception
                    // escaping would end the background thread and all watching.
                    RegistrarSinFallar(() => registro.Value.Error(e, "No se pudo revisar si alguna operacion de base de datos se colgo"));
                }
            }
        }

        static void Revisar()
        {
            var ahora = DateTime.UtcNow;
            List<Operacion> avisadasTerminadas;
            List<Operacion> vencidas;
            lock (candado)
            {
                // The finished list is copied and cleared under the lock, so each recovery is
                // logged exactly once even if Terminar adds more during the logging below.
                avisadasTerminadas = destrabadas.ToList();
                destrabadas.Clear();

                // Only operations not yet reported are checked; a reported one stays out of every
                // later probe until it ends.
                vencidas = enCurso
                    .Where(o => !o.Avisada)
                    .ToList();
            }

            foreach (var operacion in avisadasTerminadas)
            {
                RegistrarSinFallar(() => registro.Value.Warning(
                    "Una operacion de base de datos que se habia colgado por falta de avances se destrabo y termino"
                    + " | Servidor: {Valor0}"
                    + " | Duracion: {Valor1}s"
                    + " | Operacion: {Valor2}",
                    Environment.MachineName,
                    (int)(operacion.TerminoEn - operacion.Inicio).TotalSeconds,
                    operacion.Descripcion));
            }

            // Progress is read outside the lock because the avance delegate is external code that
            // could block or take time.
            vencidas.ForEach(o => o.ActualizarAvance(ahora));

            // Operations are grouped by connection string so one probe serves every stalled
            // operation on the same database.
            vencidas
                .Where(o => (ahora - o.UltimoAvance).TotalSeconds >= o.Tolerancia && ahora >= o.ProximaSonda)
                .GroupBy(o => o.CadenaConexion)
                .ToList()
                .ForEach(grupo => AtenderVencidas(grupo.ToList(), grupo.Key, ahora));
        }

        static void AtenderVencidas(List<Operacion> vencidas, string cadenaConexion, DateTime ahora)
        {
            var detalle = "";
            if (ServidorSigueTrabajando(cadenaConexion, out detalle))
            {
                foreach (var operacion in vencidas)
                {
                    // While the server keeps reporting activity, the same operation is probed
                    // again only every 60 seconds, not every 5-second round.
                    operacion.ProximaSonda = ahora.AddSeconds(SegundosEntreSondas);
                    // Asentada makes the "still working" warning appear once per operation,
                    // however many later probes also succeed.
                    if (!operacion.Asentada)
                    {
                        operacion.Asentada = true;
                        RegistrarSinFallar(() => registro.Value.Warning(
                            "Una operacion de base de datos supero su maxima tolerancia sin avances, pero el servidor sigue trabajando, no esta colgado | Servidor: {Valor0} | Duracion: {Valor1}s | Operacion: {Valor2}",
                            Environment.MachineName,
                            (int)(ahora - operacion.Inicio).TotalSeconds,
                            operacion.Descripcion));
                    }
                }
                return;
            }

            var avisar = new List<Operacion>();
            lock (candado)
            {
                // Operations that finished while the probe was running have already left enCurso;
                // skipping them avoids marking something Avisada that Terminar will never move to
                // destrabadas.
                foreach (var operacion in vencidas.Where(o => enCurso.Contains(o)))
                {
                    operacion.Avisada = true;
                    avisar.Add(operacion);
                }
            }

            // Every operation in the group finished during the probe, so there is nothing to
            // report and the callback is not invoked.
            if (avisar.Count == 0)
            {
                return;
            }

            foreach (var operacion in avisar)
            {
                RegistrarSinFallar(() => registro.Value.Warning(
                    "Una operacion de base de datos se colgo, se supero su maxima tolerancia sin avances | Servidor: {Valor0} | Duracion: {Valor1}s | Estado: {Valor2} | Operacion: {Valor3}",
                    Environment.MachineName,
                    (int)(ahora - operacion.UltimoAvance).TotalSeconds,
                    detalle,
                    operacion.Descripcion));
            }

            //Avisa con el tiempo de la que lleva mas tiempo sin avances
            var segundos = (int)avisar.Max(o => (ahora - o.UltimoAvance).TotalSeconds);
            // The callback runs outside the lock and its exceptions are swallowed, so a failing
            // handler cannot stop the review thread.
            RegistrarSinFallar(() => alCongelarse?.Invoke(segundos));
        }

        /// <summary>
        /// Pregunta en otra conexion aparte si el firebird dice que hay alguna sentencia corriendo para nosotros,
        /// porque puede que el que se este colgando sea el canal de ida y vuelta, no el motor
        /// Se rinde apenas pasan los 20 segundos, asi un canal que de verdad esta colgado no puede dejarnos a nosotros colgados con la pregunta
        /// </summary>
        static bool ServidorSigueTrabajando(string cadenaConexion, out string detalle)
        {
            var activas = -1;
            string error = null;

            var sonda = new Thread(() =>
            {
                try
                {
                    var builder = new FbConnectionStringBuilder(cadenaConexion);
                    // Pooling is turned off so the probe gets a fresh attachment instead of
                    // reusing a pooled one that may be the same stuck channel.
                    builder.Pooling = false;
                    builder.ConnectionTimeout = SegundosSonda;

                    using (var con = new FbConnection(builder.ToString()))
                    using (var cmd = new FbCommand(ConsultaActividad, con))
                    {
                        con.Open();
                        cmd.Parameters.AddWithValue("@PID", System.Diagnostics.Process.GetCurrentProcess().Id);
                        activas = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
                catch (Exception exc)
                {
                    error = exc.Message;
                }
            })
            {
                IsBackground = true,
                Name = "UtilData.vigilante.sonda"
            };

            // The probe runs on its own background thread so a hung connection can only block that
            // thread; after the timeout it is abandoned, not aborted, and may linger until the
            // driver gives up.
            sonda.Start();
            // The wait matches SegundosSonda, so at most 20 seconds are spent per group of
            // operations on the same connection string before the channel is declared hung.
            if (!sonda.Join(SegundosSonda * 1000))
            {
                detalle = "pregunta al motor sin contestar, canal de la sonda colgado";
                return false;
            }

            if (error != null)
            {
                detalle = "no se pudo hacer la pregunta al motor: " + error;
                return false;
            }

            detalle = "el motor reporta sentencias activas para nosotros";
            // Zero active statements counts as not working, so the operation is reported as hung;
            // only a count above zero keeps it in the "still working" state.
            return activas > 0;
        }

        static void RegistrarSinFallar(Action accion)
        {
            // Logging or callback failures are discarded on purpose, so neither can take down the
            // review thread.
            try { accion(); } catch { }
        }

        #endregion

        /// <summary>
        /// Una fila en la lista de operaciones
        /// </summary>
        sealed class Operacion : IDisposable
        {
            readonly Func<int> avance;
            int ultimoValor;

            public Operacion(string descripcion, string cadenaConexion, int tolerancia, Func<int> avance)
            {
                Tolerancia = tolerancia;
                // The description is cut to 300 characters because it is part of every log
                // message; null is kept as is.
                Descripcion = descripcion != null && descripcion.Length > LargoMaximoDescripcion
                    ? descripcion.Substring(0, LargoMaximoDescripcion)
                    : descripcion;
                CadenaConexion = cadenaConexion;
                this.avance = avance;
                Inicio = DateTime.UtcNow;
                UltimoAvance = Inicio;
                // ProximaSonda equal to Inicio means the first probe is allowed as soon as the
                // tolerance runs out.
                ProximaSonda = Inicio;
            }

            /// <summary>
            /// Maximo tiempo que la operacion puede estar sin avance
            /// </summary>
            public int Tolerancia { get; }

            public string Descripcion { get; }

            /// <summary>
            /// De aqui se saca el canal de la sonda que pregunta si el firebird sigue trabajando
            /// </summary>
            public string CadenaConexion { get; }

            public DateTime Inicio { get; }

            /// <summary>
            /// Ultima vez que el valor de avance cambio, o desde que se inicio si no se pasa avance
            /// </summary>
            public DateTime UltimoAvance { get; private set; }

            /// <summary>
            /// Si el servidor sigue trabajando no se vuelve a preguntar hasta esta hora
            /// </summary>
            public DateTime ProximaSonda { get; set; }

            /// <summary>
            /// Ya se aviso que esta pegada, no hay que avisar dos veces la misma, pero si aparece otra se avisa aparte
            /// </summary>
            public bool Avisada { get; set; }

            /// <summary>
            /// Ya se registro que supero la tolerancia pero el servidor sigue trabajando, no se vuelve a registrar
            /// </summary>
            public bool Asentada { get; set; }

            /// <summary>
            /// Para avisar cuanto estuvo colgada en total
            /// </summary>
            public DateTime TerminoEn { get; set; }

            /// <summary>
            /// Si el valor cambio resetea el ultimo avance, lo llama la revision en cada vuelta
            /// </summary>
            public void ActualizarAvance(DateTime ahora)
            {
                if (avance == null)
                {
                    return;
                }

                var valor = avance();
                // Any change counts as progress, including a value that goes down; the initial
                // ultimoValor is 0, so a delegate that starts at 0 shows no progress until it
                // changes.
                if (valor != ultimoValor)
                {
                    ultimoValor = valor;
                    UltimoAvance = ahora;
                }
            }

            public void Dispose()
            {
                Terminar(this);
            }
        }
    }
}
