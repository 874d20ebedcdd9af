namespace QuataTia.DTOs.Playground;

public class PlaygroundMigracionResultadoDTO
{
}
