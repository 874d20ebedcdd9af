using Microsoft.Extensions.Configuration;
using SabioAPI.RalbeTia;
using SabioAPI.SabioIA.Services.Empresas;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    /// <summary>Accion "Encargo a Selrovik": la automatizacion le deja un trabajo en palabras al agente y lo hace cada corrida, en una charla retenible. Es la que lo hace a Selrovik util y no un simple mensaje programado.</summary>
    public sealed class AccionEncargoSelrovik : IAutomatizacionAccion
    {
        private readonly AutomatizacionConsultas _consultas;
        private readonly IConfiguration _configuracion;
        private readonly IaEmpresaConfig _iaEmpresas;

        public AccionEncargoSelrovik(AutomatizacionConsultas consultas, IConfiguration configuracion, IaEmpresaConfig iaEmpresas)
        {
            _consultas = consultas;
            _configuracion = configuracion;
            _iaEmpresas = iaEmpresas;
        }

        public string Plantilla => "SELROVIK";

        /// <summary>Quien puede encargarle algo a Selrovik: quien puede usarlo («IA: usar el agente consultor»).</summary>
        internal static string PermisoSelrovik => RalbeTiaCapabilityCodes.Resolver("agent.usar").Codigo;

        public Task<AutomatizacionPlantillaDTO> CatalogoAsync(string alias, AutomatizacionUsuario usuario)
        {
            var noAplica = NoAplica(alias, usuario);
            return Task.FromResult(new AutomatizacionPlantillaDTO
            {
                Codigo = Plantilla,
                Nombre = "Encargo a Selrovik",
                Descripcion = "Le dejás a Selrovik un trabajo en palabras y lo hace solo a la hora que elijas: cada corrida queda en una charla, y lo que haya que grabar te lo deja armado para que lo confirmes.",
                Icono = "sparkles",
                Aplica = noAplica == null,
                NoAplica = noAplica
            });
        }

        public Task<AutomatizacionDescripcion> DescribirAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionUsuario usuario) =>
            Task.FromResult(new AutomatizacionDescripcion(
                Titulo(config), Detalle(config), null, NoAplica(alias, usuario)));

        public async Task<AutomatizacionArmado> ArmarAsync(string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba, CancellationToken ct)
        {
            // A blank or whitespace-only encargo is rejected before any query runs.
            if (string.IsNullOrWhiteSpace(config.Encargo))
                return AutomatizacionArmado.Falla("no tiene el encargo: escribí qué tiene que hacer Selrovik.", true);

            // Sin condicion el encargo corre cada vez.
            var consulta = (config.Consulta ?? string.Empty).Trim();
            // A whitespace-only condition counts as absent, so the encargo runs every time.
            if (consulta.Length == 0)
                return new AutomatizacionArmado { Asunto = Titulo(config) };

            // The untrimmed text is passed on; the trimmed copy only decides whether a condition
            // exists.
            var r = await _consultas.EjecutarAsync(alias, config.Consulta!, ct);
            // A failing condition stops the run instead of being treated as zero rows.
            if (r.Error != null)
                return AutomatizacionArmado.Falla($"la condición que corre antes falló ({r.Error}). Pedile a Selrovik que la corrija.", false);

            var cantidad = r.Filas.Count;
            // The fingerprint is computed before the empty check so it is also returned when there
            // is nothing new.
            var huella = AutomatizacionConsultas.Huella(r);
            // No rows means no text for Selrovik; the run is only marked as having no news.
            if (cantidad == 0)
                return new AutomatizacionArmado { Asunto = Titulo(config), SinNovedades = true, Huella = huella };

            // Say 1250 rows were read and the result was truncated. The text is then "la condición
            // trajo 1,250 casos (o más: se leyeron los primeros 1,250)", with the thousands
            // separator following the current culture.
            var resumen = $"la condición trajo {cantidad:N0} {(cantidad == 1 ? "caso" : "casos")}"
                          + (r.Recortada ? $" (o más: se leyeron los primeros {cantidad:N0})" : string.Empty);
            return new AutomatizacionArmado { Asunto = Titulo(config), Huella = huella, ParaSelrovik = AccionVigia.Texto(r, resumen) };
        }

        /// <summary>Solo se ofrece si Selrovik esta activo en la empresa: un encargo sobre un agente apagado quedaria corriendo sin efecto ni aviso.</summary>
        internal bool Disponible(string? alias) => SelrovikPrendido(_configuracion, _iaEmpresas, alias);

        /// <summary>Igual que <see cref="Disponible"/>, sin tirar de la instancia.</summary>
        internal static bool SelrovikPrendido(IConfiguration configuracion, IaEmpresaConfig iaEmpresas, string? alias) =>
            !string.IsNullOrWhiteSpace(alias) && FuncionesEmpresaHelper.Habilitada(configuracion, "Selrovik", alias) && iaEmpresas.TieneIa(alias);

        private string? NoAplica(string? alias, AutomatizacionUsuario usuario)
        {
            // Availability is checked before permission, so a company without Selrovik gets that
            // message whatever the user's permissions.
            if (!Disponible(alias)) return $"Selrovik no está prendido en esta empresa.";
            if (!usuario.Puede(PermisoSelrovik)) return $"{usuario.Nombre} no tiene permiso de usar a Selrovik («IA: usar el agente consultor»).";
            return null;
        }

        /// <summary>Titulo del aviso/charla de cada corrida: el nombre del encargo o, sin nombre, empieza por el mismo encargo.</summary>
        internal static string Titulo(AutomatizacionConfigDTO config)
        {
            // An explicit name always wins over text derived from the encargo.
            if (!string.IsNullOrWhiteSpace(config.Nombre)) return config.Nombre!.Trim();
            var linea = UnaLinea(config.Encargo);
            if (linea.Length == 0) return "Encargo a Selrovik";
            // Say the flattened encargo has 60 characters. Then 48 are kept, trailing spaces
            // trimmed, and "…" appended, so the title has at most 49 characters.
            return linea.Length > 48 ? linea[..48].TrimEnd() + "…" : linea;
        }

        private static string Detalle(AutomatizacionConfigDTO config)
        {
            var linea = UnaLinea(config.Encargo);
            // Same truncation as the title but with a 140-character limit.
            var encargo = linea.Length <= 140 ? linea : linea[..140].TrimEnd() + "…";
            return "Encargo a Selrovik: " + encargo + (string.IsNullOrWhiteSpace(config.Consulta) ? string.Empty : " · corre sólo si la condición trae algo");
        }

        /// <summary>El encargo puede venir con varios renglones: el detalle de la agenda lo muestra de una linea.</summary>
        private static string UnaLinea(string? texto) =>
            string.Join(' ', (texto ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
