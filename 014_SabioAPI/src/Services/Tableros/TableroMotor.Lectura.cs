/*
 * Groups rows by up to four field codes and accumulates every measure reader into an Acum, either
 * per group (Agrupar) or over all given rows (Total); both send each row through Acumular.
 */
namespace SabioAPI.Services.Tableros;

internal sealed partial class TableroMotor
{
    /// <summary>
    /// Fields past the fourth are ignored and missing positions are 0, so lookups for one field use
    /// (code, 0, 0, 0).
    /// </summary>
    private static Grupo GrupoDe(IReadOnlyList<Ref> refs, int fila) => new(
        refs.Count > 0 ? refs[0].Codigos[fila] : 0,
        refs.Count > 1 ? refs[1].Codigos[fila] : 0,
        refs.Count > 2 ? refs[2].Codigos[fila] : 0,
        refs.Count > 3 ? refs[3].Codigos[fila] : 0);


    /// <summary>Agrupa las filas por los campos dados y va acumulando.</summary>
    private static Dictionary<Grupo, Acum> Agrupar(
        int[] filas, IReadOnlyList<Ref> refs, List<Lector> lectores)
    {
        var grupos = new Dictionary<Grupo, Acum>();
        foreach (int i in filas)
        {
            Grupo g = GrupoDe(refs, i);
            if (!grupos.TryGetValue(g, out Acum? a))
            {
                // A group exists only once a row falls in it.
                grupos[g] = a = new Acum(lectores.Count);
            }
            Acumular(a, lectores, i);
        }
        return grupos;
    }

    /// <summary>El acumulado de todas las filas dadas.</summary>
    private static Acum Total(int[] filas, List<Lector> lectores)
    {
        var a = new Acum(lectores.Count);
        foreach (int i in filas)
        {
            Acumular(a, lectores, i);
        }
        return a;
    }

    /// <summary>
    /// Levels of 3 or more read D.
    /// </summary>
    private static int Codigo(Grupo g, int nivel) => nivel switch
    {
        0 => g.A, 1 => g.B, 2 => g.C, _ => g.D,
    };
}
