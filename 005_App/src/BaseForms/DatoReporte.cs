namespace BaseForms
{
    /// <summary>Un dato con su título, de los informes de datos y números.</summary>
    public class DatoReporte
    {
        public string Titulo { get; set; }

        public string Valor { get; set; }
    }
}
