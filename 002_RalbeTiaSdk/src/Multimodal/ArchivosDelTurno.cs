using System.Collections.Generic;
using System.Linq;

namespace RalbeTia.Sdk.Multimodal;

// El turno es un escritorio, no una llegada: el modelo ve TODOS los archivos
// (los que entran este turno y los que la sesion ya relevo), cada uno con un id
// corto estable dentro del turno. Asi el modelo decide cuando consultar o
// corregir cada uno; nada se cierra por un unico "actual".
public sealed record ArchivoNumerado(
    string Id,
    AgentAttachment Archivo,
    bool EnEsteTurno);

public static class ArchivosDelTurno
{
    /// <summary>
    /// The index is zero-based and the id one-based: index 0 gives "A1", index 2 gives "A3".
    /// </summary>
    public static string Id(int indice) => "A" + (indice + 1);

    // Turno e historial vienen del caller. Aca solo se numeran, sin barajar:
    // con baraja los A1/A2 se correrian distintos entre informe y ejecucion.
    public static IReadOnlyList<ArchivoNumerado> Numerar(
        IReadOnlyList<AgentAttachment> turno,
        IReadOnlyList<AgentAttachment> recordados)
    {
        List<ArchivoNumerado> salida = [];
        // Names are compared exactly, but only after normalizing, so the normalized form decides
        // what counts as a duplicate.
        HashSet<string> vistos = new(StringComparer.Ordinal);
        foreach (AgentAttachment archivo in turno)
        {
            // Every file from this turn gets an id, even when two share a normalized name; the set
            // only keeps remembered files from repeating them.
            vistos.Add(NombresDeArchivo.Normalizar(archivo.FileName));
            salida.Add(new ArchivoNumerado(Id(salida.Count), archivo, EnEsteTurno: true));
        }

        // los recordados de otros turnos SIEMPRE van detras de los de este: "el
        // actual" debe ser el adjunto recien llegado. Solo Documento e Imagen:
        // transcripcion y rastro son corpus de cada provider, no archivos del usuario.
        foreach (AgentAttachment archivo in recordados)
        {
            bool esCorpus = archivo.Kind is AgentAttachmentKind.Documento or AgentAttachmentKind.Imagen;
            // A remembered file is kept only if it is Documento or Imagen and its normalized name
            // has not been seen yet, so this turn's copy wins.
            if (esCorpus && vistos.Add(NombresDeArchivo.Normalizar(archivo.FileName)))
            {
                salida.Add(new ArchivoNumerado(Id(salida.Count), archivo, EnEsteTurno: false));
            }
        }

        return salida;
    }

    // Resuelve qué archivo pidió el agente: el id corto ("A1") o el nombre /
    // path del relevamiento. null = no pidió ninguno o no se encontró.
    public static ArchivoNumerado? Resolver(IReadOnlyList<ArchivoNumerado> archivos, string? pedido)
    {
        string limpio = pedido?.Trim() ?? "";
        if (limpio.Length == 0)
        {
            return null;
        }

        // Ids match case-insensitively, so "a1" finds "A1", and an id match wins over a file that
        // happens to have that name.
        ArchivoNumerado? porId = archivos.FirstOrDefault(a =>
            a.Id.Equals(limpio, StringComparison.OrdinalIgnoreCase));
        if (porId != null)
        {
            return porId;
        }

        AgentAttachment? hit = NombresDeArchivo.Buscar(archivos.Select(a => a.Archivo).ToList(), limpio);
        // The match is by reference, so the list passed to Buscar must hold the same attachment
        // objects as the numbered list.
        return hit == null ? null : archivos.First(a => ReferenceEquals(a.Archivo, hit));
    }
}
