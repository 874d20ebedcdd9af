namespace QuataTia.Relevamiento;

public interface IPreguntaRelevamiento
{
}
