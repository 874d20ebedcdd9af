/*
 * Turns stored implementation rows into DTOs. DetalleImplementacion holds the rows, lookups and
 * relevamiento tree for one implementation. SeccionDto sends each question through PreguntaDto,
 * and PiezaDto reuses those question DTOs from preguntas and maps screen codes through
 * PantallaDto, so the fields they read must be set first. A stored configured or connected state
 * counts only when the row's base matches enBase, trimmed and ignoring case. EventosConUsuario and
 * PiezaDeLaBase apply the same user-name and base rules to event and piece rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Implementaciones;
using QuataTia.DTOs.Playground;
using QuataTia.Implementaciones;
using SabioDbContext;

namespace SabioAPI.Services.Implementaciones
{
    public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
    {
        private sealed partial class EventosConUsuario
        {
            /// <summary>
            /// Maps user number to display name; it must be set before ADto is called for any event
            /// that has a user, because the lookup runs only then.
            /// </summary>
            public Dictionary<short, string> nombres;
            internal ImplementacionEventoDTO ADto(Impl_EventosModel e)
            {
                ImplementacionEventoDTO d = new ImplementacionEventoDTO { Numero = e.Numero, Fecha = e.Fecha };
                // A null Tipo or Detalle becomes an empty string, so the DTO never carries null
                // for either; Tipo is also upper-cased.
                d.Tipo = (e.Tipo ?? string.Empty).Trim().ToUpperInvariant();
                d.Detalle = (e.Detalle ?? string.Empty).Trim();
                string b;
                // Usuario stays null when the event has no user, the number is not in nombres or
                // the stored name is empty.
                d.Usuario = (e.Usuari.HasValue && nombres.TryGetValue(e.Usuari.GetValueOrDefault(), out b) && b.Length > 0) ? b : null;
                return d;
            }
        }

        private sealed class PiezaDeLaBase
        {
            public string enBase;
            public QuataTia.Piezas.Pieza def;

            /// <summary>
            /// Only the row's base is trimmed and enBase is compared as given, ignoring case, so a
            /// row base " prod " matches enBase "PROD".
            /// </summary>
            internal bool EsDeLaBase(Impl_PiezasModel p) => string.Equals(p.Base?.Trim(), enBase, StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// A row counts as connected only if it is in this base and its state normalizes to
            /// CONECTADA; a connected row of another base does not count.
            /// </summary>
            internal bool EstaConectada(Impl_PiezasModel p) => EsDeLaBase(p) && ImplementacionPiezaEstados.Normalizar(p.Estado) == "CONECTADA";
            /// <summary>
            /// Matches a stored row to the catalog piece by trimmed id, ignoring case.
            /// </summary>
            internal bool EsLaPieza(Impl_PiezasModel p) => string.Equals(p.Pieza.Trim(), def.Id, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class NumeroDeImplementacion
        {
            public int numero;
        }

        private sealed class DetalleImplementacion
        {
            public SabioDbContext.ImplementacionesModel fila;
            public List<short> usuarios;
            public Dictionary<short, string> nombres;
            public List<string> codigos;
            public Dictionary<string, Impl_RespuestasModel> respuestas;
            public IReadOnlyList<QuataTia.Piezas.Pieza> catalogo;
            /// <summary>
            /// When null, no question shows as configured and every piece shows DESCONECTADA.
            /// </summary>
            public string enBase;
            public QuataTia.Relevamiento.RelevamientoArbol arbol;
            /// <summary>
            /// Stored piece rows keyed by piece id, read by PiezaDto.
            /// </summary>
            public Dictionary<string, Impl_PiezasModel> filasPieza;
            /// <summary>
            /// Question DTOs keyed by question id, from which PiezaDto takes the question that
            /// switches a piece on.
            /// </summary>
            public Dictionary<string, ImplementacionPreguntaDTO> preguntas;
            public QuataTia.Piezas.RubroPiezas rubro;
            public Dictionary<string, string> pantallas;
            /// <summary>
            /// Same rule as events: null for no user, unknown number or empty name.
            /// </summary>
            internal string NombreDeUsuario(short? usuario) => (usuario.HasValue && nombres.TryGetValue(usuario.GetValueOrDefault(), out string n) && n.Length > 0) ? n : null;

            internal QuataTia.DTOs.Implementaciones.ImplementacionSeccionDTO SeccionDto(QuataTia.DTOs.Playground.PlaygroundSeccionDTO s) => new QuataTia.DTOs.Implementaciones.ImplementacionSeccionDTO
            {
                Id = s.Id, Titulo = s.Titulo,
                Preguntas = s.Preguntas.Select(PreguntaDto).ToList()
            };

            internal QuataTia.DTOs.Implementaciones.ImplementacionPreguntaDTO PreguntaDto(QuataTia.DTOs.Playground.PlaygroundPreguntaDTO p)
            {
                // With no stored answer r stays null, giving null Respuesta, Origen and Fecha and
                // Confirmada false.
                respuestas.TryGetValue(p.Id, out Impl_RespuestasModel r);
                string valor = r == null ? null : Leida(r.Respuesta);
                // Several catalog pieces may hang on one question; the first id is kept and all
                // names are joined, so pieces named A and B give PiezaNombre "A, B".
                List<QuataTia.Piezas.Pieza> piezas = catalogo.Where(x => string.Equals(x.Pregunta, p.Id, StringComparison.OrdinalIgnoreCase)).ToList();
                // Configured only when the stored answer was applied to the current base, in which
                // case its Aplicfec becomes ConfiguradaFecha.
                bool offset = r != null && enBase != null && string.Equals(r.Aplicada?.Trim(), enBase, StringComparison.OrdinalIgnoreCase);
                ImplementacionPreguntaDTO d = new ImplementacionPreguntaDTO
                {
                    Id = p.Id, Texto = p.Texto, Tipo = p.Tipo, Opciones = p.Opciones, Fijas = p.Fijas,
                    Cuando = p.Cuando, OpcionesCuando = p.OpcionesCuando, Madre = p.Madre,
                    Aplica = arbol.Aplica(p.Id), Ayuda = p.Ayuda, Respuesta = valor,
                    Origen = r == null ? null : ImplementacionRespuestaOrigenes.Normalizar(r.Origen),
                    Confirmada = r?.Confirmada == true, Fecha = r?.Fecha,
                    Usuario = NombreDeUsuario(r?.Usuari),
                    Destino = p.Destino,
                    Pantalla = p.Pantalla,
                    PantallaNombre = p.PantallaNombre,
                    FueraDeLaWeb = p.FueraDeLaWeb,
                    Pieza = piezas.FirstOrDefault()?.Id,
                    PiezaNombre = piezas.Count == 0 ? null : string.Join(", ", piezas.Select(x => x.Nombre)),
                    PorConfigurar = PlaygroundCatalogo.HayQueConfigurar(p.Id, arbol.Valor(p.Id)),
                    Configurada = offset, ConfiguradaFecha = offset ? r.Aplicfec : (DateTime?)null
                };
                return d;
            }

            internal QuataTia.DTOs.Implementaciones.ImplementacionPiezaDTO PiezaDto(QuataTia.Piezas.Pieza p)
            {
                filasPieza.TryGetValue(p.Id, out Impl_PiezasModel f);
                // Pieces without a question, or whose question is not in preguntas, get no answer,
                // a null SePrendeCon and an empty Destino.
                QuataTia.DTOs.Implementaciones.ImplementacionPreguntaDTO q = p.Pregunta != null && preguntas.TryGetValue(p.Pregunta, out var qDef) ? qDef : null;
                string valor = q == null ? null : arbol.Valor(q.Id);
                var (lleva, motivo) = LlevaLaPieza(p, q, valor, f, rubro);
                // State, test and test date are shown only for a row recorded against the current
                // base; otherwise the state reads DESCONECTADA, while Fecha and Usuario still come
                // from any stored row.
                bool offset = f != null && enBase != null && string.Equals(f.Base?.Trim(), enBase, StringComparison.OrdinalIgnoreCase);
                QuataTia.DTOs.Implementaciones.ImplementacionPiezaDTO d = new QuataTia.DTOs.Implementaciones.ImplementacionPiezaDTO
                {
                    Id = p.Id, Nombre = p.Nombre, Resumen = p.Resumen, Con = p.Con, Sin = p.Sin,
                    DelRubro = rubro?.Piezas.Any(x => string.Equals(x.Id, p.Id, StringComparison.OrdinalIgnoreCase)) == true,
                    Pregunta = q?.Id, PreguntaTexto = q?.Texto, Respuesta = valor,
                    SePrendeCon = q == null ? null : ((p.Opcion != null && q.Tipo == "circuitos" && q.Opciones.Contains(p.Opcion))
                        ? "un circuito que pase por «" + p.Opcion + "»"
                        : (p.Opcion ?? (q.Tipo == "sino" ? "Sí" : q.Tipo == "numero" ? "más de uno" : "cualquiera que no sea «Ninguna»"))),
                    Lleva = lleva, Motivo = motivo,
                    Estado = offset ? ImplementacionPiezaEstados.Normalizar(f.Estado) : "DESCONECTADA",
                    Prueba = offset && !string.IsNullOrWhiteSpace(f.Prueba) ? ImplementacionPruebas.Normalizar(f.Prueba) : null,
                    PruebaFecha = offset ? f.Pruebafec : (DateTime?)null,
                    Pantallas = p.Pantallas.Select(PantallaDto).ToList(),
                    Destino = q == null ? string.Empty : DestinoDeLaPieza(p, q),
                    SeConectaSola = PlaygroundPiezas.SeConectaSola(p.Id),
                    Fecha = f?.Fecha, Usuario = NombreDeUsuario(f?.Usuari)
                };
                return d;
            }

            internal QuataTia.DTOs.Implementaciones.ImplementacionPantallaDTO PantallaDto(string c)
            {
                QuataTia.DTOs.Implementaciones.ImplementacionPantallaDTO d = new QuataTia.DTOs.Implementaciones.ImplementacionPantallaDTO
                {
                    Codigo = c, Nombre = SabioAPI.Configuration.PantallasDeLaApi.Buscar(c)?.Label ?? (pantallas.TryGetValue(c, out string n) && n.Length > 0 ? n : c)
                };
                return d;
            }

            /// <summary>
            /// Answered status comes from the tree, not from the stored answer in the DTO.
            /// </summary>
            internal bool EstaRespondida(QuataTia.DTOs.Implementaciones.ImplementacionPreguntaDTO p) => arbol.Respondida(p.Id);
        }
    }
}
