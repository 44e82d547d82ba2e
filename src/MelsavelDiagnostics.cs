/// <summary>
/// The mod-wide switch for verbose logs and status overlays. F9 in WW2TankRuntime toggles it.
/// </summary>
internal static class MelsavelDiagnostics
{
    internal static bool Verbose;
}
