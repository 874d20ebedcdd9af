namespace QuataTia.DTOs.Playground;

public class PlaygroundSeccionDTO
{
}
