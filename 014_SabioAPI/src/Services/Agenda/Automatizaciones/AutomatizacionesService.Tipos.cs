#nullable enable
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones;

public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
{
    internal sealed record Fila(
        short Empres,
        string Codigo,
        AutomatizacionConfigDTO Config,
        AutomatizacionEstadoDTO Estado,
        string Texto2)
    {
        /// <summary>
        /// Si la fila sale de la tabla de cubos y no de las tareas.
        /// </summary>
        public bool DeCubos => Codigo.StartsWith(PrefijoCubos, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Describe los eventos de una automatización con los nombres de la gente y
    /// de los casos. Cada nombre se busca una sola vez en la base, con su propio
    /// contexto no seguido, y queda recordado.
    /// </summary>
    private sealed class NombresDelEvento
    {
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly string? _alias;
        private readonly Dictionary<int, string> _usuarios = [];
        /// <summary>
        /// Case codes are cached ignoring case, so "abc" and "ABC" share one lookup.
        /// </summary>
        private readonly Dictionary<string, string> _casos = new(StringComparer.OrdinalIgnoreCase);

        public NombresDelEvento(ISabioDbContextFactory dbFactory, string? alias)
        {
            _dbFactory = dbFactory;
            _alias = alias;
        }

        /// <param name="conCuando">
        /// Si se cierra la frase con la hora.
        /// </param>
        public async Task<string> DescribirAsync(AutomatizacionEvento ev, bool conCuando = true)
        {
            // Users numbered zero or below are left out of the sentence.
            var quien = ev.Usuario > 0 ? $" de {await UsuarioAsync(ev.Usuario)}" : string.Empty;
            var cuando = conCuando ? ", el " + ev.Cuando.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) + "." : string.Empty;
            // "falla" names the case only when there is one; any other kind describes the case,
            // and an empty code reads "Una grabación".
            return ev.Oido switch
            {
                "falla" => $"Falló una grabación{quien}{(string.IsNullOrEmpty(ev.Caso) ? string.Empty : " en " + await CasoAsync(ev.Caso!))}{cuando}",
                "tabla" => $"{char.ToUpperInvariant(ev.Operacion[0]) + ev.Operacion[1..]} en {ev.Tabla}{quien}{cuando}",
                _ => Mayuscula(await CasoAsync(ev.Caso ?? string.Empty)) + quien + cuando
            };
        }

        /// <summary>Los nombres de los casos unidos: "Tal, Cual y Otro".</summary>
        public async Task<string> CasosAsync(IEnumerable<string> casos)
        {
            var nombres = new List<string>();
            foreach (var c in casos)
                nombres.Add(c.Trim().EndsWith('*') ? c.Trim() : await CasoAsync(c.Trim()));
            return Unir(nombres);
        }

        public async Task<string> UsuariosAsync(IEnumerable<int> usuarios)
        {
            var nombres = new List<string>();
            foreach (var c in usuarios)
                nombres.Add(await UsuarioAsync(c));
            return Unir(nombres);
        }

        private async Task<string> UsuarioAsync(int numero)
        {
            if (_usuarios.TryGetValue(numero, out var ya))
                return ya;
            // Each lookup opens and disposes its own untracked context, so this helper holds no
            // context between calls.
            await using var db = _dbFactory.CreateDbContext(_alias);
            var nombre = (await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == numero)
                .Select(u => u.Nombre)
                .FirstOrDefaultAsync())?.Trim();
            nombre = string.IsNullOrEmpty(nombre) ? $"el usuario {numero}" : nombre;
            // The fallback text is cached as well, so a user with no name is not queried again.
            return _usuarios[numero] = nombre;
        }

        private async Task<string> CasoAsync(string codigo)
        {
            if (codigo.Length == 0)
                return "Una grabación";
            // System names are matched upper-cased and win over the database, so those codes never
            // reach the query.
            if (AutomatizacionOido.NombresDelSistema.TryGetValue(codigo.ToUpperInvariant(), out var sistema))
                return sistema;
            if (!_casos.TryGetValue(codigo, out var nombre))
            {
                await using var db = _dbFactory.CreateDbContext(_alias);
                nombre = (await db.Usecase.AsNoTracking()
                    .Where(u => u.Codigo == codigo)
                    .Select(u => u.Descri)
                    .FirstOrDefaultAsync())?.Trim();
                // A missing name is stored as null too, so an unknown code is looked up only once;
                // the return below then falls back to the bare code.
                _casos[codigo] = nombre!;
            }
            // El nombre al lado del código cuando lo hay y no es el mismo,
            // en vez de repetir el código al lado de sí mismo.
            return string.IsNullOrEmpty(nombre) || string.Equals(nombre, codigo, StringComparison.OrdinalIgnoreCase)
                ? codigo
                : nombre + " (" + codigo + ")";
        }

        private static string Mayuscula(string texto)
            => texto.Length == 0 ? texto : char.ToUpperInvariant(texto[0]) + texto[1..];

        /// <summary>
        /// Joins the last two with " y ": ["A","B","C"] gives "A, B y C"; one name is returned as
        /// is and an empty list gives "".
        /// </summary>
        private static string Unir(List<string> nombres)
            => nombres.Count > 1
                ? string.Join(", ", nombres.Take(nombres.Count - 1)) + " y " + nombres[^1]
                : string.Concat(nombres);
    }

    private sealed record Pendiente(Fila Fila, DateTime Turno, string Clave, int Intento);

    /// <summary>
    /// Written as "turn#attempt#time", e.g. "T1#2#20240105093000". The turn itself must not contain
    /// '#', or reading it back yields more than three parts and fails.
    /// </summary>
    private sealed record Reserva(string Turno, int Intento, DateTime Cuando)
    {
        public override string ToString()
            => $"{Turno}#{Intento}#{Cuando.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}";

        public static Reserva? Leer(string? texto)
        {
            // Parses what ToString writes: turn, attempt and a yyyyMMddHHmmss time read as UTC.
            // Any other shape, null or empty gives null.
            var partes = (texto ?? string.Empty).Trim().Split('#');
            return partes.Length == 3
                && int.TryParse(partes[1], out var intento)
                && DateTime.TryParseExact(partes[2], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var cuando)
                ? new Reserva(partes[0], intento, cuando)
                : null;
        }
    }

    /// <summary>
    /// Una de las planillas por mandar: qué es (<see cref="Fila"/>), su firma,
    /// y lo que va dejando la corrida hasta armarla y mandarla.
    /// </summary>
    private sealed class TurnoArmado
    {
        public required Fila Fila { get; init; }
        public required string Clave { get; init; }
        public required int Intento { get; init; }
        public string Titulo { get; set; } = string.Empty;

        public List<string> JuntoCon { get; set; } = [];

        /// <summary>Por qué no se arma.</summary>
        public string? Motivo { get; set; }

        public bool Apagar { get; set; }

        public bool SinNovedades { get; set; }

        public AutomatizacionArmado? Armado { get; set; }

        public AutomatizacionEnvioResultado? Envio { get; set; }

        public AutomatizacionTandaDTO? Tanda { get; set; }

        public string? Huella { get; set; }

        public bool Repetido { get; set; }

        public string? ChatId { get; set; }

        /// <summary>
        /// Ready only when there is an assembly and nothing stops it: no reason, no "no news" and
        /// no switch-off.
        /// </summary>
        public bool Listo => Motivo is null && !SinNovedades && !Apagar && Armado is not null;
    }
}
