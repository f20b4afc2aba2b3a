namespace ZALNOLIX.Installers.Common.Models
{
    /// <summary>
    /// Stored in the registry as the member name, so the names must not change.
    /// </summary>
    public enum PaperType
    {
        Letter,
        A4
    }
}
