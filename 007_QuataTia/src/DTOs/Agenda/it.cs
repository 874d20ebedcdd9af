namespace QuataTia.DTOs.Agenda;

public class it<T1, T2>
{
    public T1 Item1 { get; set; }
    public T2 Item2 { get; set; }
}
