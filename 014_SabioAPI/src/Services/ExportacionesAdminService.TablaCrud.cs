using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using SabioAPI;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.OBJ;

namespace SabioAPI.Services
{
    public partial class ExportacionesAdminService : IExportacionesAdminService
    {
        private static readonly TimeSpan VigenciaTokenApi = TimeSpan.FromHours(24);

        private static readonly Regex ColumnaSecreta = new Regex("CLAVE|PASSW|SECRET|TOKEN|MFA|CERT|APIKEY|LLAVE",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly TimeSpan VigenciaPrecarga = TimeSpan.FromMinutes(20);

        private const decimal SinFijar = -999m;

        private static readonly string[] FormatosFechaIso =
        {
            "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
        };

        private static readonly string[] FormulariosDeDiseno =
        {
            "ABMEXPORTACIONES", "FRMABMEXPORTACIONES", "EDITORREPORTE", "FRMEDITREPORTE", "EDITORSQLREPORTE", "FRMEDITSQLREPORTE"
        };

        private static readonly string[] FormulariosDelVisor = { "EXPORTACIONES", "FRMEXPORTACIONES" };

        /// <summary>
        /// Las filas visibles de un filtro cuyas opciones salen de una consulta del propio informe, para que la pantalla arme la lista
        /// sin volver a definir el SELECT. Sin consulta en el pedido se usa la guardada en la entrada del informe; una consulta enviada
        /// exige permiso de diseño. Si falta, falla o no devuelve columnas, la lista queda vacía.
        /// </summary>
        public async Task<List<SelectOption>?> OpcionesConsultaAsync(OpcionesConsultaRequestDTO req)
        {
            var alias = GetAlias();
            var sql = req.Sql;
            if (string.IsNullOrWhiteSpace(sql))
            {
                using var db = _dbFactory.CreateDbContext(alias);
                var webDef = await db.Entradaexportaciones.AsNoTracking()
                    .Where(e => e.Numexp == req.Numero && e.Key == req.Key).Select(e => e.Configweb).FirstOrDefaultAsync();
                sql = ConfigWebJson.Leer<EntradaConfigWebDTO>(webDef)?.SqlOpciones;
                if (string.IsNullOrWhiteSpace(sql)) return new List<SelectOption>();
            }
            else if (!await PuedeDisenarAsync()) return new List<SelectOption>();

            // Results are capped at 1000 rows and 15 seconds so a heavy filter query can't stall
            // the screen that builds the list.
            var probada = await ProbarSqlCandidatoLibreAsync(alias, new SqlReportePreviewRequestDTO
            {
                Sql = sql,
                Filtros = req.Filtros ?? new Dictionary<string, object>(),
                Top = 1000,
                SoloDatos = true,
                TimeoutSeg = 15,
            });
            // Failures return an empty list rather than an error so the filter still renders; the
            // reason goes only to the log.
            if (!probada.Ok || probada.Columnas.Count == 0)
            {
                MyLogger.logger.Warning("Opciones de un filtro con consulta en el informe {Numero}: {Error}", req.Numero, probada.Error);
                return new List<SelectOption>();
            }
            // The first column is the option's code and the second its display text; with a single
            // column both use the same value.
            var codigo = probada.Columnas[0].Nombre;
            var nombre = probada.Columnas.Count > 1 ? probada.Columnas[1].Nombre : codigo;
            return probada.Filas.Select(f => new SelectOption(
                Convert.ToString(f.GetValueOrDefault(codigo), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty,
                Convert.ToString(f.GetValueOrDefault(nombre), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty)).ToList();
        }

        /// <summary>
        /// Los valores de sesión a los que un informe puede ligar un filtro: el usuario, su depósito (de la ficha del usuario) y su vendedor
        /// (del vendedor que apunta a ese usuario). Sin sesión se devuelve vacío; sin el dato, ese valor queda sin cargar.
        /// </summary>
        public async Task<ValoresDeSesionDTO> ValoresDeSesionAsync()
        {
            var alias = GetAlias();
            var salida = new ValoresDeSesionDTO();
            var enSesion = _ctx.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            // A missing or non-numeric UserId claim returns the empty DTO, with no database call
            // made.
            if (!int.TryParse(enSesion, out var usuario)) return salida;
            salida.Usuario = usuario;

            using var db = _dbFactory.CreateDbContext(alias);
            salida.Deposito = await db.Usuarios.AsNoTracking().Where(u => u.Numero == usuario).Select(u => (int?) u.Deposi).FirstOrDefaultAsync();
            // The claim is parsed as an int but Usuari is a short column; the cast truncates ids
            // above short range, so only ids that fit in 16 bits match a salesperson.
            var usuarioCorto = (short) usuario;
            salida.Vendedor = await db.Vendedores.AsNoTracking().Where(v => v.Usuari == usuarioCorto).Select(v => (int?) v.Numero).FirstOrDefaultAsync();
            return salida;
        }

        /// <summary>La estructura de la tabla para la grilla del formulario: clave, columnas visibles y columnas obligatorias.</summary>
        public async Task<TablaCrudDTO> TablaCrudAsync(string tabla)
        {
            var dto = new TablaCrudDTO { Tabla = (tabla ?? string.Empty).Trim().ToUpperInvariant() };
            using var db = _dbFactory.CreateDbContext(GetAlias());
            var entidad = VersionesModelo.Entidad(db, dto.Tabla);
            if (entidad == null) return dto;

            dto.Existe = true;
            // Tables without a primary key yield an empty key list instead of null.
            dto.Clave = entidad.FindPrimaryKey()?.Properties.Select(VersionesModelo.Columna).ToList() ?? new();
            dto.Columnas = entidad.GetProperties().Select(VersionesModelo.Columna)
                .Where(c => !VersionesModelo.EsSecreto(c)).ToList();
            dto.Requeridas = entidad.GetProperties()
                .Where(p => !p.IsNullable && !p.IsPrimaryKey())
                .Select(VersionesModelo.Columna).ToList();
            return dto;
        }

        /// <summary>Una fila: si entra, devuelve verdadero; si el servidor la rechaza, anota el motivo y devuelve falso.</summary>
        private static async Task<bool> IntentarFilaAsync(GrabarFilasResponseDTO resp, string operacion,
            Dictionary<string, object> fila, Func<Task> grabar)
        {
            try
            {
                await grabar();
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or DbUpdateException or FormatException)
            {
                MyLogger.logger.Warning(ex, "Grilla de un informe: {Operacion} rechazada", operacion);
                // For database errors the inner exception usually carries the server's own
                // message, which is more useful to the user than the EF wrapper text.
                var motivo = ex is DbUpdateException ? ex.InnerException?.Message ?? ex.Message : ex.Message;
                resp.Errores.Add($"{operacion} ({Describir(fila)}): {motivo}");
                return false;
            }
        }

        /// <summary>Tres pares campo=valor de la fila, para reconocerla en el mensaje.</summary>
        private static string Describir(Dictionary<string, object> fila)
            => string.Join(", ", fila.Take(3).Select(kv => kv.Key + "=" + Convert.ToString(FiltrosVarios.Primero(FiltrosVarios.Desempaquetar(kv.Value)),
                CultureInfo.InvariantCulture)));

        /// <summary>La columna de la tabla a la que va un campo de la salida: la que indica la salida o, sin ella, el propio campo.</summary>
        private static string ColumnaDeSalida(string campo, IReadOnlyDictionary<string, SalidaConfigWebDTO> salidas)
        {
            var columna = salidas.GetValueOrDefault(campo)?.ColumnaTabla;
            // The column is trimmed whether it came from the output mapping or from the field name
            // itself.
            return string.IsNullOrEmpty(columna) ? campo.Trim() : columna.Trim();
        }

        /// <summary>
        /// Los valores de la fila que se pueden escribir, por nombre de propiedad: solo los campos editables (en un alta también la clave),
        /// nunca columnas secretas. En un alta se completan los valores por defecto de la salida que la fila no trajo.
        /// </summary>
        private static Dictionary<string, object?> ValoresDeFila(IEntityType entidad, Dictionary<string, object> fila,
            IReadOnlyDictionary<string, SalidaConfigWebDTO> salidas, bool esAlta)
        {
            var valores = new Dictionary<string, object?>();
            foreach (var (campo, crudo) in fila)
            {
                var salida = salidas.GetValueOrDefault(campo);
                var propiedad = VersionesModelo.Propiedad(entidad, ColumnaDeSalida(campo, salidas));
                if (propiedad == null || VersionesModelo.EsSecreto(VersionesModelo.Columna(propiedad))) continue;

                // A field flagged SoloAlta can be written on an insert but is skipped on every
                // later edit.
                var editable = salida?.Editable == true && (esAlta || !salida.SoloAlta);
                // On an insert the key is written even when the output doesn't mark it editable,
                // since the row would otherwise have no identity; on an edit the key is never
                // overwritten.
                if (!editable && !(esAlta && propiedad.IsPrimaryKey())) continue;

                var valor = DbValorDeFila(crudo);
                // A blank cell means "leave empty": on an edit it writes null to clear the column,
                // while on an insert the property is left out so a default from the output or the
                // database fills it.
                if (valor != null) valores[propiedad.Name] = valor;
                else if (!esAlta) valores[propiedad.Name] = null;
            }

            if (esAlta)
            {
                // Defaults only fill properties the row didn't already set, so a value the user
                // typed always wins over the output's default.
                foreach (var (campo, salida) in salidas)
                {
                    if (string.IsNullOrWhiteSpace(salida?.Defecto)) continue;
                    var propiedad = VersionesModelo.Propiedad(entidad, ColumnaDeSalida(campo, salidas));
                    if (propiedad != null && !valores.ContainsKey(propiedad.Name)
                        && !VersionesModelo.EsSecreto(VersionesModelo.Columna(propiedad)))
                        valores[propiedad.Name] = salida!.Defecto!.Trim();
                }
            }
            return valores;
        }

        /// <summary>El valor de una celda listo para la base; un texto en blanco cuenta como vacío.</summary>
        private static object? DbValorDeFila(object? valor)
        {
            var crudo = valor is JsonElement json ? DbParameterExtensions.UnwrapForDb(json) : valor;
            // Whitespace-only strings become null so a blank cell never lands as spaces in a
            // column.
            return crudo is string texto && string.IsNullOrWhiteSpace(texto) ? null : crudo;
        }

        /// <summary>
        /// El identificador de la fila según la clave de la tabla: el valor solo si la clave es simple, o un JSON con cada parte si es
        /// compuesta. Falla si la fila no trae alguna parte de la clave.
        /// </summary>
        private static object IdDeFila(IEntityType entidad, IReadOnlyList<IProperty> clave, Dictionary<string, object> fila,
            IReadOnlyDictionary<string, SalidaConfigWebDTO> salidas)
        {
            if (clave.Count == 1)
                return ValorDeClave(clave[0])
                    ?? throw new ArgumentException($"La consulta no trae la clave {VersionesModelo.Columna(clave[0])} de {entidad.GetTableName()}.");

            var partes = new Dictionary<string, object>();
            foreach (var propiedad in clave)
            {
                partes[propiedad.Name] = ValorDeClave(propiedad)
                    ?? throw new ArgumentException($"La consulta no trae la clave {VersionesModelo.Columna(propiedad)} de {entidad.GetTableName()}.");
            }
            // A composite key travels as a JSON object keyed by property name, e.g.
            // {"Numero":5,"Linea":2}, so the receiver can match each part back to its property.
            return JsonSerializer.Serialize(partes);

            object? ValorDeClave(IProperty propiedad)
            {
                var columna = VersionesModelo.Columna(propiedad);
                foreach (var (campo, valor) in fila)
                {
                    // Fields are matched through their output mapping and compared
                    // case-insensitively, because grid field names need not equal the column
                    // names.
                    if (string.Equals(ColumnaDeSalida(campo, salidas), columna, StringComparison.OrdinalIgnoreCase))
                        return DbValorDeFila(valor);
                }
                return null;
            }
        }

        /// <summary>Si la clave es simple y la fila no la trae, se pide la siguiente al OBJ.</summary>
        private async Task CompletarClaveAsync(string nombreEntidad, IReadOnlyList<IProperty> clave, Dictionary<string, object?> valores)
        {
            // A next key is requested only for a single-column key the row didn't bring; composite
            // keys must always come complete from the row.
            if (clave.Count != 1 || valores.ContainsKey(clave[0].Name)) return;
            var siguiente = await _objGenerico.SiguienteClaveAsync(nombreEntidad);
            // With no value returned the key stays unset and the insert relies on the database or
            // fails for that row.
            if (siguiente.Valor.HasValue) valores[clave[0].Name] = siguiente.Valor;
        }

        private static GrabarFilasResponseDTO FallaFilas(GrabarFilasResponseDTO resp, string mensaje)
        {
            resp.Success = false;
            resp.ErrorMessage = mensaje;
            return resp;
        }

        private sealed record ArchivoGenerado(string? Nombre, string? Texto, byte[]? Binario, string? Error);

        private sealed partial record EncabezadoExcel(string Titulo, IReadOnlyList<FiltroAplicadoDTO> Filtros, IReadOnlySet<int> Totales);
    }
}
