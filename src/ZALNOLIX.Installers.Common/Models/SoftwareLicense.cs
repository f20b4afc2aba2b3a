/*
 * Records whether a software license has been accepted or not.
 */
namespace ZALNOLIX.Installers.Common.Models
{
    public enum SoftwareLicense
    {
        NotAccepted,
        Accepted
    }
}
