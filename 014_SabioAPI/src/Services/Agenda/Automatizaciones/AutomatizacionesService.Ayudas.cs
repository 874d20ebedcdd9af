using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Cubos;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
    {
        /// <summary>Quién corre la automatización: su responsable si tiene uno; si no, quien la creó.</summary>
        private static int Corredor(AutomatizacionConfigDTO config)
            => config.Responsable > 0 ? config.Responsable : config.CreadoPor;

        /// <summary>Si la empresa tiene la Agenda (sin ella sólo quedan los encargos a Selrovik).</summary>
        private bool ConAgenda(string alias) => AgendaService.Habilitada(_configuration, alias);

        /// <summary>Asignarla a otro, mostrarla en el menú o escuchar las fallas de otros: quien administra la Seguridad (o un root).</summary>
        private static bool PuedeAsignar(AutomatizacionUsuario usuario) => usuario.Puede(PermisoSeguridad);

        /// <summary>La prende, la cambia y la corre quien la trabaja; asignada a alguien, también Seguridad; y un root.</summary>
        private static bool PuedeUsar(AutomatizacionUsuario usuario, AutomatizacionConfigDTO config)
            => usuario.EsRoot || usuario.Numero == Corredor(config) || (config.Responsable > 0 && PuedeAsignar(usuario));

        /// <summary>La borra quien la creó (o un root); asignada a alguien, sólo Seguridad (o un root).</summary>
        private static bool PuedeBorrar(AutomatizacionUsuario usuario, AutomatizacionConfigDTO config)
            => config.Responsable > 0 ? PuedeAsignar(usuario) : usuario.EsRoot || usuario.Numero == config.CreadoPor;

        /// <summary>En la grilla la ve quien la creó y quien la puede usar.</summary>
        private static bool PuedeVer(AutomatizacionUsuario usuario, AutomatizacionConfigDTO config)
            => usuario.Numero == config.CreadoPor || PuedeUsar(usuario, config);

        /// <summary>Quiénes se enteran de cómo salió un encargo: quien la trabaja y quien la creó.</summary>
        private static IEnumerable<int> QuienesSeEnteran(AutomatizacionConfigDTO config)
            => new[] { Corredor(config), config.CreadoPor }.Where(n => n > 0).Distinct();

        private static string MensajeFalloInesperado(string que) => $"No se pudo {que}. {MsgAvisarAdmin}";

        /// <summary>Arma con tope: pasados los segundos del plazo (o <see cref="EsperaPrueba"/>) se deja de esperar y el cubo sigue leyendo solo.</summary>
        private static async Task<AutomatizacionArmado> ConTope(int plazo, CancellationToken ct, Func<CancellationToken, Task<AutomatizacionArmado>> armar)
        {
            using var tope = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tope.CancelAfter(plazo > 0 ? TimeSpan.FromSeconds(plazo) : EsperaPrueba);
            return await armar(tope.Token);
        }

        /// <summary>Los buzones de las cuentas de mail conectadas y el aviso de las que hay que reconectar.</summary>
        private async Task<(List<string> Buzones, string? Aviso)> BuzonesAsync()
        {
            var (buzones, faltan, _) = await SabioAPI.RalbeTia.Tools.MailToolComun.BuzonesAsync(_mailAgenda);
            return (buzones.Select(b => b.Direccion).ToList(), faltan);
        }

        /// <summary>Los casos exactos que escucha el evento tienen que existir (los del sistema y los prefijos con * no se buscan).</summary>
        private async Task<string?> ValidarCasosAsync(string alias, AutomatizacionEventoDTO evento)
        {
            List<string> exactos = (evento.Casos ?? []).Select(c => c.Trim().ToUpperInvariant())
                .Where(c => c.Length > 0 && !c.EndsWith('*') && !AutomatizacionOido.NombresDelSistema.ContainsKey(c)).ToList();
            if (exactos.Count == 0)
                return null;
            await using var db = _dbFactory.CreateDbContext(alias);
            List<string> hay = await db.Usecase.AsNoTracking().Where(u => exactos.Contains(u.Codigo.Trim().ToUpper()))
                .Select(u => u.Codigo.Trim().ToUpper()).ToListAsync();
            string? falta = exactos.FirstOrDefault(c => !hay.Contains(c));
            return falta == null ? null : $"No hay ningún caso de uso «{falta}»: revisá el código, o terminalo con * para escuchar los que empiezan así.";
        }

        /// <summary>Corre la condición del evento con sus :parámetros vacíos; los de un log son sólo <see cref="DatosDeLogs"/>.</summary>
        private async Task<string?> ProbarConsultaDeEventoAsync(string alias, AutomatizacionConfigDTO config)
        {
            bool tabla = config.Evento!.Oido == AutomatizacionOido.Tabla;
            var (sql, falta) = AutomatizacionConsultas.ConParametros(config.Consulta,
                nombre => (tabla || DatosDeLogs.Contains(nombre, StringComparer.OrdinalIgnoreCase), null));
            if (falta != null)
                return $"La condición usa :{falta}, que este evento no trae (trae {string.Join(", ", DatosDeLogs.Select(d => ":" + d))}).";
            var probada = await _consultas.EjecutarAsync(alias, sql, CancellationToken.None);
            return probada.Error == null ? null : $"La condición no corre: {probada.Error}";
        }

        /// <summary>La prueba de un evento: cuántas veces habría saltado en los últimos LOGS (<see cref="EventosDePrueba"/>, de hasta <see cref="DiasDePrueba"/> días).</summary>
        private async Task<string> ProbarEventoAsync(string alias, AutomatizacionConfigDTO config, CancellationToken ct)
        {
            AutomatizacionEventoDTO evento = config.Evento!;
            if (evento.Oido == AutomatizacionOido.Tabla)
                return $"Está lista para escuchar {evento.Tabla}: prendela, grabá algo ahí y mirá qué llega.";
            await using var db = _dbFactory.CreateDbContext(alias);
            DateTime desde = CubosService.AhoraArgentina(DateTime.UtcNow).Date.AddDays(-DiasDePrueba);
            List<SabioDbContext.LogsModel> logs = await db.Logs.AsNoTracking().Where(l => l.Fecha >= desde)
                .OrderByDescending(l => l.Numero).Take(EventosDePrueba).ToListAsync(ct);
            List<AutomatizacionEvento> saltos = logs.Select(l => AutomatizacionCambiosErp.DeLog(alias, l))
                .Where(ev => Coincide(evento, ev)).ToList();
            if (saltos.Count == 0)
                return $"En los últimos {logs.Count:N0} registros del sistema (desde el {desde:dd/MM}) no habría saltado: prendela y tocá el sistema para ver qué llega.";
            string ultima = await new NombresDelEvento(_dbFactory, alias).DescribirAsync(saltos[0]);
            return $"En los últimos {logs.Count:N0} registros del sistema (desde el {desde:dd/MM}) habría saltado {saltos.Count:N0} {(saltos.Count == 1 ? "vez" : "veces")}. La última: {ultima}";
        }

        /// <summary>Lo que escucha el evento, en prosa, con los nombres de los casos y de la gente.</summary>
        private async Task<string> ResumenDeEventoAsync(string alias, AutomatizacionConfigDTO config)
        {
            AutomatizacionEventoDTO e = config.Evento!;
            var nombres = new NombresDelEvento(_dbFactory, alias);
            bool conCasos = (e.Casos ?? []).Count > 0;
            string texto = e.Oido switch
            {
                AutomatizacionOido.Tabla => $"Cuando se graba en {e.Tabla}" + ((e.Operaciones ?? []).Count > 0 ? $" ({string.Join(", ", e.Operaciones)})" : string.Empty),
                AutomatizacionOido.Falla => "Cuando falla una grabación" + (conCasos ? " en " + await nombres.CasosAsync(e.Casos) : string.Empty),
                _ => "Cuando se graba " + (conCasos ? await nombres.CasosAsync(e.Casos) : "cualquier cosa"),
            };
            if ((e.Usuarios ?? []).Count > 0)
                texto += " de " + await nombres.UsuariosAsync(e.Usuarios);
            if (!string.IsNullOrWhiteSpace(e.Contiene))
                texto += $" y dice «{e.Contiene}»";
            return texto + ".";
        }

        /// <summary>El aviso de un salto: el asunto con el nombre y la hora, y en el cuerpo el mensaje propio y lo que pasó.</summary>
        private static AutomatizacionArmado AvisoDeEvento(AutomatizacionConfigDTO config, string nombre, string descripcion,
            AutomatizacionEvento ev, AutomatizacionConsultas.Resultado? condicion, DateTime hora)
        {
            string mensaje = string.IsNullOrWhiteSpace(config.Mensaje) ? string.Empty : "<p>" + WebUtility.HtmlEncode(config.Mensaje.Trim()) + "</p>";
            return new AutomatizacionArmado
            {
                Asunto = Recortar($"{(string.IsNullOrWhiteSpace(config.Asunto) ? nombre : config.Asunto.Trim())} · {hora:dd/MM HH:mm}", 150),
                Html = mensaje + "<p>" + WebUtility.HtmlEncode(Hallazgo(descripcion, ev, condicion)).Replace("\n", "<br>") + "</p>",
            };
        }

        /// <summary>A quiénes avisar: los usuarios elegidos (o quien la trabaja) más los de la columna AVISAR de la condición, y los mails de Para.</summary>
        private static (IReadOnlyList<int> Usuarios, IReadOnlyList<string> Mails) Destinatarios(AutomatizacionConfigDTO config,
            AutomatizacionUsuario creador, AutomatizacionConsultas.Resultado? condicion)
        {
            List<int> usuarios = (config.Evento?.Avisar ?? []).Count > 0 ? [.. config.Evento!.Avisar] : [Corredor(config) > 0 ? Corredor(config) : creador.Numero];
            int avisar = condicion == null ? -1 : condicion.Columnas.ToList().FindIndex(c => string.Equals(c, "AVISAR", StringComparison.OrdinalIgnoreCase));
            if (avisar >= 0)
                usuarios.AddRange(condicion!.Filas.Select(f => int.TryParse(AutomatizacionConsultas.Texto(f[avisar]), out int n) ? n : 0).Where(n => n > 0));
            return (usuarios.Distinct().ToList(), CuboEnvioAgenda.Destinatarios(config.Para).Validos);
        }

        /// <summary>El caso de uso de la pantalla de Cubos OLAP (frmCubosOLAP) por el que el usuario la abre, o nulo si no puede.</summary>
        private async Task<string?> CasoDeUsoCubosAsync(string alias, AutomatizacionUsuario usuario)
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            List<string> casos = await db.Usecase.AsNoTracking().Where(u => u.Formul == "frmCubosOLAP")
                .OrderBy(u => u.Codigo).Select(u => u.Codigo).ToListAsync();
            return casos.Select(c => c.Trim()).FirstOrDefault(usuario.Puede);
        }

        /// <summary>El texto para comparar «contiene»: sin espacios de más, en minúsculas y sin tildes.</summary>
        private static string Normal(string? texto)
            => string.Concat((texto ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD)
                .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark));
    }
}
