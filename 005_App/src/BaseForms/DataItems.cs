using System.Collections.Generic;

namespace BaseForms
{
    /// <summary>Los datos de un informe o de un panel de filtros, en su orden.</summary>
    public class DataItems : List<DataItem>
    {
    }
}
