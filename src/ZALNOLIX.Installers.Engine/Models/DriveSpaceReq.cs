/*
 * Pairs a drive string with the size summed for it by SystemSpaceReq.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public class DriveSpaceReq
    {
        public string Drive { get; set; }
        public long Size { get; set; }
    }
}
