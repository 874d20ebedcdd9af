namespace QuataTia.DTOs.Playground;

public class PlaygroundModeloDTO
{
}
