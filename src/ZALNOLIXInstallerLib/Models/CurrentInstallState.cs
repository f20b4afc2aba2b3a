namespace ZALNOLIX.Installers.Common.Models
{
    /// <summary>
    /// The installed build compared with the new one.
    /// </summary>
    public enum CurrentInstallState
    {
        NotInstalled,
        Same,
        Newer,
        TooOld,
        Pre394_3,
        Older
    }
}
