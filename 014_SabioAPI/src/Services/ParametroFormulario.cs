namespace SabioAPI.Services
{
    /// <summary>
    /// Par (número, valor) de un parámetro de formulario: Item1 el número, Item2 el valor.
    /// </summary>
    public class ParametroFormulario<T1, T2> : Tuple<T1, T2>
    {
        public ParametroFormulario(T1 item1, T2 item2) : base(item1, item2)
        {
        }
    }
}
