/*
 * A flat record for one menu entry, referenced from MenuItem.Nodo. Every string is nullable with
 * no default, so unset text is null; the bool and int fields start at false and 0.
 */
namespace Comunes.Models.Menu
{
    public class Nodo
    {
        public string? Codigo { get; set; }
        public string? Descri { get; set; }
        public string? CodRam { get; set; }
        public string? Label { get; set; }
        public bool EsNodo { get; set; }
        public string? Formul { get; set; }
        public string? Parame { get; set; }
        public string? Image1 { get; set; }
        public string? Image2 { get; set; }
        public bool Oculta { get; set; }
        public int Permis { get; set; }
        public string? TipCom { get; set; }
        public int Presup { get; set; }
        public string? Signo { get; set; }
        public string? Edicio { get; set; }
        public string? Config { get; set; }
    }
}
