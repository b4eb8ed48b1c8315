/// <summary>
/// Three process-wide static flags: the first starts true, the others false.
/// </summary>
public static class HeaderPanel
{
    public static bool mustLookForHardware = true;
    public static bool wasFTDIInstallerStarted = false;
    public static bool mustUpdateToolsMenu = false;
}
