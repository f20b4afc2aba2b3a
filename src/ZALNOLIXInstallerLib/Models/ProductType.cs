/*
 * Names the product kinds; Standard is the only member.
 */
namespace ZALNOLIX.Installers.Common.Models
{
    public enum ProductType
    {
        Standard
    }
}
