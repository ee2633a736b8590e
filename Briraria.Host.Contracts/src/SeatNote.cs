namespace Briraria.Host.Contracts;

/// <summary>
/// The seat fault noted last (a clipboard or task-switch breach), shared by the shell and the modules.
/// </summary>
public static class SeatNote
{
    private static string? current;

    public static string? Current => Volatile.Read(ref current);

    public static void Note(string? note) => Volatile.Write(ref current, note);

    public static void Clear() => Volatile.Write(ref current, null);
}
