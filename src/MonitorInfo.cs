namespace ElleTra;

public record MonitorInfo(int Index, string Name, int Width, int Height, int X, int Y, bool Primary);
