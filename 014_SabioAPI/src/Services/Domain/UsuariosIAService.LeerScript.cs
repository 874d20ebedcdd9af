using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    // IA de usuarios: la validación de las referencias que hace el guion de un agente (logins,
    // pantallas, carpetas del árbol y grupos) contra lo que existe en la base. Sólo hace SELECTs.
    public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
    {
        // ------------------------------------------------------------------
        //  Validación de guion
        // ------------------------------------------------------------------

        public async Task<ScriptLecturaDTO> LeerScriptAsync(string alias, string? texto,
            CancellationToken ct = default)
        {
            ScriptLecturaDTO r = new ScriptLecturaDTO();
            // Because the set ignores case, 'Zzreseor' in quotes and ZZRESEOR in the prose become
            // a single candidate, and only the first spelling seen is kept.
            HashSet<string> candidatos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) Literales entre comillas simples —el guion las usa para los códigos de pantalla
            //    ('ARBEDI_CICLO', 'ZZRESEOR', …) y también para texto que no es una referencia
            //    ('te voy a pedir…')—: sólo se toman los que llevan alguna letra.
            foreach (Match m in Regex.Matches(texto, "'([^'\\r\\n]{2,60})'"))
            {
                string literal = m.Groups[1].Value.Trim();
                // The regex admits spaces at the edges, so the length is checked again after Trim.
                // A literal like ' x ' shrinks to one character and is dropped. A literal must
                // also contain a letter, so '12' is skipped.
                if (literal.Length >= 2 && literal.Any(char.IsLetter))
                    candidatos.Add(literal);
            }

            // 2) Nombres en MAYÚSCULAS sueltos en la prosa —códigos de pantalla y también nombres
            //    de tablas (GRUPOS, USUXGRU…), que el propio guion usa para explicar qué lee el
            //    agente; esos se descartan más abajo con la lista de palabras que no son nombres.
            foreach (Match m in Regex.Matches(texto, "\\b[A-Z][A-Z0-9_]{4,19}\\b"))
            {
                candidatos.Add(m.Value.Trim());
            }

            // 3) Parejas de números entre paréntesis —(9206,128)—: se guardan los números, sin
            //    repetir y ordenados.
            foreach (Match m in Regex.Matches(texto, "\\(\\s*(-?\\d{1,6})\\s*,\\s*(-?\\d{1,6})\\s*\\)"))
            {
                if (int.TryParse(m.Groups[1].Value, out int a)) r.Numeros.Add(a);
                if (int.TryParse(m.Groups[2].Value, out int b)) r.Numeros.Add(b);
            }

            // The numbers are deduplicated before sorting and capping. Pairs (5,3) and (3,9) give
            // 3, 5, 9, which is then cut to the first TopePantallasPorLote values.
            r.Numeros = r.Numeros.Distinct().OrderBy(x => x).Take(TopePantallasPorLote).ToList();

            // With no candidates the method returns before opening a database context, but the
            // number pairs found above are still returned.
            if (candidatos.Count == 0)
                return r;

            // The context lives until the method returns and is disposed by await using.
            await using SabioDbContext.SabioDbContext context = this._dbFactory.CreateDbContext(alias);

            // Como en el seeder (Interfaces/Menu/SeedMenu.cs): trabajo SECUENCIAL sobre el
            // contexto —un DbContext de EF no se comparte entre operaciones en paralelo— y
            // materializado a listas planas, de modo que el resto sólo trabaja con objetos en
            // memoria.
            var usuarios = await context.Usuarios.AsNoTracking().Select(u => new { u.Login, u.Nombre }).ToListAsync(ct);

            var pantallas = await context.Usecase.AsNoTracking()
                .Select(u => new { u.Codigo, u.Label, u.Descri, u.Bloque, u.Oculta }).ToListAsync(ct);

            var carpetas = await context.Arbol.AsNoTracking().Select(a => new { a.Codigo, a.Label }).ToListAsync(ct);

            var grupos = await context.Grupos.AsNoTracking().Select(g => new { g.Numero, g.Nombre }).ToListAsync(ct);

            // Palabras del guion que se escriben en MAYÚSCULAS pero no son nada —SQL, campos de
            // la base y algún acrónimo de la organización—: una lista breve y fija en código.
            HashSet<string> noNombres = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "SELECT", "INSERT", "UPDATE", "DELETE", "VALUES", "MATCHING", "EXECUTE", "BLOCK", "BEGIN", "WHERE",
                "USUARIOS", "USUXGRU", "PERGRUPO", "PERUSUARIOS", "USECASE", "ARBOL", "GRUPOS", "DEPOSITOS",
                "CURRENT_DATE", "HABILI", "ESROOT", "EMAIL", "CLAVE", "ACTIVO", "CODIGO", "DESCRI", "BLOQUE",
                "RAMA", "LABEL", "ESNODO", "NODO", "FORMUL", "PARAME", "IMAGE1", "IMAGE2", "OCULTA", "WEBMNU",
                "WEBURL", "CONFIG", "PADRE", "ORDEN", "EDICIO", "USUARI", "GRUPO", "CASOUS", "COMMIT", "TERM",
                "NULL", "FROM", "INTO", "AND", "NOT", "SET", "EXISTS", "DEPOSI", "AREA", "UNINEG", "PTOVTA",
                "NUMERO", "NOMBRE", "LOGIN", "PATH", "THEN", "ELSE", "WHEN", "CASE"
            };

            // The lookup order is login, then screen, then folder, then group, and the first match
            // wins. A text that is both a login and a screen code is reported only as a login.
            // Candidates are walked alphabetically, so each result list comes out in a stable
            // order.
            foreach (string bruto in candidatos.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                if (noNombres.Contains(bruto)) continue;

                var u = usuarios.FirstOrDefault(x => EsIgual(x.Login, bruto));
                if (u != null)
                {
                    r.Logins.Add(new ScriptReferenciaDTO { Texto = bruto, Existe = true, Detalle = (u.Nombre ?? "").Trim() });
                    continue;
                }

                var pant = pantallas.FirstOrDefault(x => EsIgual(x.Codigo, bruto));
                if (pant != null)
                {
                    List<string> marcas = new List<string>();
                    // Bloque and Oculta are compared with == true, so a null counts the same as
                    // false and adds no mark.
                    if (pant.Bloque == true) marcas.Add("reservada a supervisores");
                    if (pant.Oculta == true) marcas.Add("oculta en el menú");
                    // A blank Label falls back to Descri. Label "  " with Descri "Ciclos" gives
                    // "Ciclos", and a screen with both marks reads "Ciclos (reservada a
                    // supervisores, oculta en el menú)".
                    string nombrePantalla = string.IsNullOrWhiteSpace(pant.Label) ? (pant.Descri ?? "").Trim() : pant.Label.Trim();
                    r.Pantallas.Add(new ScriptReferenciaDTO
                    {
                        Texto = bruto,
                        Existe = true,
                        Detalle = nombrePantalla + (marcas.Count > 0 ? $" ({string.Join(", ", marcas)})" : "")
                    });
                    continue;
                }

                var carpeta = carpetas.FirstOrDefault(x => EsIgual(x.Codigo, bruto));
                if (carpeta != null)
                {
                    r.Carpetas.Add(new ScriptReferenciaDTO { Texto = bruto, Existe = true, Detalle = (carpeta.Label ?? "").Trim() });
                    continue;
                }

                // Groups are matched by Nombre only; Numero is loaded but plays no part in the
                // match.
                var grupo = grupos.FirstOrDefault(x => EsIgual(x.Nombre, bruto));
                if (grupo != null)
                {
                    r.Grupos.Add(new ScriptReferenciaDTO { Texto = bruto, Existe = true, Detalle = $"grupo {(grupo.Nombre ?? "").Trim()}" });
                    continue;
                }

                // Un candidato compuesto de varias palabras es prosa ("Reuniones Trabajo", "El
                // Control de Usuarios") aunque vaya entre comillas: si coincide con el Label o
                // Descri de una pantalla, se resuelve en vez de avisar, y si no, no se avisa
                // siquiera —un aviso es para el típico fallo de teclado en un código—.
                bool compuesto = bruto.Contains(' ');
                // A text with a space and an '@' skips the name search and falls through to an
                // unknown login.
                if (compuesto && !bruto.Contains('@'))
                {
                    // A match on Label or Descri is reported with the screen's code as the detail,
                    // while Texto keeps the phrase as written.
                    var porNombre = pantallas.FirstOrDefault(x => EsIgual(x.Label, bruto) || EsIgual(x.Descri, bruto));
                    if (porNombre != null)
                        r.Pantallas.Add(new ScriptReferenciaDTO { Texto = bruto, Existe = true, Detalle = $"código {(porNombre.Codigo ?? "").Trim()}" });
                    continue;
                }

                // Un login con "@" cuyo usuario ya no existe y un código de pantalla que no
                // estaba en el catálogo son los mismos fallos de siempre (un guion antiguo).
                (bruto.Contains('@') ? r.Logins : r.Pantallas).Add(new ScriptReferenciaDTO { Texto = bruto, Existe = false });
            }

            // Recortar runs only after every candidate has been placed, so it acts on the final,
            // sorted lists.
            Recortar(r.Logins); Recortar(r.Pantallas); Recortar(r.Carpetas); Recortar(r.Grupos);

            return r;
        }
    }
}
