using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Comunes;
using Comunes.Models;
using Microsoft.Extensions.Options;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Mail;

namespace SabioAPI.Services.Mail
{
    /// <summary>
    /// La lista de direcciones a las que no se les manda más (rebotes y spam), sin base de datos: un JSON que
    /// se graba de forma atómica (archivo temporal y renombrado), se lee la primera vez y queda en memoria.
    /// </summary>
    public sealed class FenriTecSupresion
    {
        public const string PrefijoRebote = "Ya rebotó";
        public const string PrefijoSpam = "Marcó un mail como spam";
        public const string TipoRebote = "rebote";
        public const string TipoSpam = "spam";
        private readonly object _candado = new();
        private Dictionary<string, FenriTecSuprimidoDTO> _lista;

        public FenriTecSupresion(IOptions<FenriTecConfig> options)
        {
            _options = options;
        }

        private IOptions<FenriTecConfig> _options;

        private static string Archivo => Path.Combine(FuncionesComunes.PUBLIC_PATH, "sabio-mail-supresion.json");
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        /// <summary>¿El motivo indica una dirección suprimida? El motivo arranca con alguno de los prefijos.</summary>
        public static bool EsSuprimido(string motivo)
        {
            var t = motivo?.TrimStart() ?? string.Empty;
            return t.StartsWith(PrefijoRebote, StringComparison.OrdinalIgnoreCase)
                || t.StartsWith(PrefijoSpam, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Frase para mostrarle al usuario por qué no se le manda a esa dirección.</summary>
        public static string Texto(FenriTecSuprimidoDTO s)
        {
            var fecha = CubosService.AhoraArgentina(s.Cuando).ToString("dd/MM/yyyy");
            return s.Tipo == TipoSpam
                ? $"{PrefijoSpam} el {fecha}: {s.Mail}. No se le manda más."
                : $"{PrefijoRebote} el {fecha}: {s.Mail}{(string.IsNullOrWhiteSpace(s.Motivo) ? string.Empty : " (" + s.Motivo + ")")}. No se le manda más hasta que se corrija el mail.";
        }

        /// <summary>
        /// Agrega o actualiza (mismo mail = el tipo, el motivo y el momento nuevos). Una baja por spam NO se pisa
        /// después con un rebote.
        /// </summary>
        public void Agregar(string mail, string tipo, string motivo, string empresa)
        {
            var key = Normalizar(mail);
            if (key.Length == 0)
            {
                return;
            }
            // Load, modify and write all happen under one lock, so two concurrent additions cannot
            // overwrite each other's file.
            lock (_candado)
            {
                var lista = Cargar();
                // An existing spam entry is only replaced by another spam; a bounce leaves it
                // unchanged, including its date.
                if (lista.TryGetValue(key, out var actual) && actual.Tipo == TipoSpam && tipo != TipoSpam)
                {
                    return;
                }
                lista[key] = new FenriTecSuprimidoDTO
                {
                    Mail = key,
                    Tipo = tipo,
                    Cuando = DateTime.UtcNow,
                    Motivo = Recortar(motivo, 200),
                    Empresa = Recortar(empresa, 100)
                };
                // If writing fails, the change stays in memory until restart but is lost from the
                // file. If the file could not be read, nothing is written so the stored list is kept.
                if (_lista is not null)
                {
                    Grabar(lista);
                }
            }
        }

        /// <summary>Los vigentes de una lista de direcciones.</summary>
        public List<FenriTecSuprimidoDTO> Buscar(IEnumerable<string> mails)
        {
            var buscados = mails.Select(Normalizar).Where(m => m.Length > 0).ToHashSet();
            lock (_candado)
            {
                // Expired entries stay in the dictionary and are only skipped when read.
                var lista = Cargar();
                return buscados
                    .Select(m => lista.TryGetValue(m, out var s) && Vigente(s) ? s : null)
                    .OfType<FenriTecSuprimidoDTO>()
                    .ToList();
            }
        }

        /// <summary>
        /// Parte una lista "a, b; c" en la lista sin las que están marcadas, y devuelve además quiénes
        /// son, para avisarle al usuario.
        /// </summary>
        public (string sinMarcados, List<FenriTecSuprimidoDTO> marcados) Filtrar(string lista)
        {
            var items = (lista ?? string.Empty).Replace(';', ',').Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
            if (items.Count == 0)
            {
                return (string.Empty, new List<FenriTecSuprimidoDTO>());
            }
            var marcados = Buscar(items);
            if (marcados.Count == 0)
            {
                return (string.Join(", ", items), new List<FenriTecSuprimidoDTO>());
            }
            var fuera = marcados.Select(s => s.Mail).ToHashSet();
            return (string.Join(", ", items.Where(m => !fuera.Contains(Normalizar(m)))), marcados);
        }

        private bool Vigente(FenriTecSuprimidoDTO s)
        {
            // El rebote vence (el mail puede haber empezado a existir); el spam no vence.
            var diasRebote = _options.Value?.SupresionDiasRebote ?? 0;
            // With SupresionDiasRebote at 0 or below, or no settings, bounces never expire. With
            // 30, a bounce from 31 days ago is no longer active.
            if (s.Tipo != TipoSpam && diasRebote > 0)
            {
                return s.Cuando > DateTime.UtcNow.AddDays(-diasRebote);
            }
            return true;
        }

        /// <summary>
        /// La lista en memoria, leída del archivo la primera vez. Duplicados sin distinguir mayúsculas = gana el
        /// más reciente.
        /// </summary>
        private Dictionary<string, FenriTecSuprimidoDTO> Cargar()
        {
            if (_lista is not null)
            {
                return _lista;
            }
            try
            {
                // On a read or parse error an empty list is returned without keeping it in memory,
                // so the next call reads the file again.
                _lista = File.Exists(Archivo)
                    ? (JsonSerializer.Deserialize<List<FenriTecSuprimidoDTO>>(File.ReadAllText(Archivo)) ?? new List<FenriTecSuprimidoDTO>())
                        .Where(s => !string.IsNullOrWhiteSpace(s.Mail))
                        .GroupBy(s => Normalizar(s.Mail))
                        .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.Cuando).First())
                    : new Dictionary<string, FenriTecSuprimidoDTO>();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "FenriTec: no se pudo leer la lista de supresión {Archivo}", Archivo);
                return new Dictionary<string, FenriTecSuprimidoDTO>();
            }
            return _lista;
        }

        private static void Grabar(Dictionary<string, FenriTecSuprimidoDTO> lista)
        {
            try
            {
                // The data is written to a temporary file and then renamed, so a reader never sees
                // a half-written JSON.
                var tmp = Archivo + ".tmp";
                // Sorting by Mail keeps the file stable between writes.
                File.WriteAllText(tmp, JsonSerializer.Serialize(lista.Values.OrderBy(s => s.Mail).ToList(), Json));
                File.Move(tmp, Archivo, overwrite: true);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "FenriTec: no se pudo grabar la lista de supresión {Archivo}", Archivo);
            }
        }

        private static string Normalizar(string mail)
        {
            var m = (mail ?? string.Empty).Trim();
            // "Nombre <direccion@...>" queda como la dirección de adentro.
            var i = m.LastIndexOf('<');
            var j = m.LastIndexOf('>');
            // Only the last <...> pair is used; a '>' before the '<' leaves the text unchanged.
            if (i >= 0 && j > i)
            {
                m = m.Substring(i + 1, j - i - 1).Trim();
            }
            if (!m.Contains('@'))
            {
                return string.Empty;
            }
            return m.ToLowerInvariant();
        }

        private static string Recortar(string t, int largo) =>
            string.IsNullOrWhiteSpace(t) ? null : (t.Trim().Length > largo ? t.Trim().Substring(0, largo) : t.Trim());
    }
}
