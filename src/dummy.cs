namespace LocalStuff;

/// <summary>
/// The value of a setting that only gives a settings page its place.
/// </summary>
public class dummy
{
}
