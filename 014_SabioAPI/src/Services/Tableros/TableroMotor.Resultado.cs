/*
 * Turns rows into running figures and back into displayed numbers. Acumular adds one row to an
 * Acum, Resultado reads one aggregate by reader index, and Evaluar hands those aggregates to a
 * value's expression and cleans the outcome.
 */
namespace SabioAPI.Services.Tableros;

internal sealed partial class TableroMotor
{
    private static void Acumular(Acum acc, List<Lector> lectores, int fila)
    {
        // Filas counts every row, even one whose measures are all absent; Cuenta[i] counts only
        // rows with a value for reader i.
        acc.Filas++;
        for (int i = 0; i < lectores.Count; i++)
        {
            Lector l = lectores[i];
            switch (l.Funcion)
            {
                case "cuenta":
                    // long.MinValue from the key marks an absent value; with no key (no field)
                    // every row is counted.
                    if (l.Clave != null && l.Clave(fila) == long.MinValue)
                    {
                        continue;
                    }
                    acc.Cuenta[i]++;
                    continue;
                case "distintos":
                    long k = l.Clave!(fila);
                    // Un valor ausente no cuenta como un valor distinto.
                    if (k == long.MinValue)
                    {
                        continue;
                    }
                    (acc.Distintos[i] ??= []).Add(k);
                    continue;
            }

            // Any other function reads the number. NaN leaves sum, count, min and max untouched,
            // so a min over no values stays NaN and Resultado turns it into null.
            double num = l.Numero!(fila);
            if (double.IsNaN(num))
            {
                continue;
            }
            acc.Suma[i] += num;
            acc.Cuenta[i]++;
            if (double.IsNaN(acc.Min[i]) || num < acc.Min[i])
            {
                acc.Min[i] = num;
            }
            if (double.IsNaN(acc.Max[i]) || num > acc.Max[i])
            {
                acc.Max[i] = num;
            }
        }
    }

    /// <summary>
    /// Averages over zero counted values give null instead of dividing by zero, and an unknown
    /// function gives null.
    /// </summary>
    private static double? Resultado(Acum acc, List<Lector> lectores, int j) =>
        lectores[j].Funcion switch
        {
            "suma" => acc.Suma[j],
            "promedio" => acc.Cuenta[j] == 0 ? null : acc.Suma[j] / acc.Cuenta[j],
            "min" => double.IsNaN(acc.Min[j]) ? null : acc.Min[j],
            "max" => double.IsNaN(acc.Max[j]) ? null : acc.Max[j],
            "cuenta" => acc.Cuenta[j],
            "distintos" => acc.Distintos[j]?.Count ?? 0,
            _ => null,
        };

    private static double? Evaluar(Valor v, Acum acc, List<Lector> lectores) =>
        Limpio(v.Expresion.Evaluar(j => Resultado(acc, lectores, j)));

    /// <summary>
    /// Nulo, NaN e infinito son lo mismo en pantalla: "no hay nada" — jamás una cifra.
    /// </summary>
    private static double? Limpio(double? x) =>
        x == null || double.IsNaN(x.Value) || double.IsInfinity(x.Value) ? null : x;
}
