namespace ZALNOLIX.Installers.Common.Models
{
    /// <summary>
    /// A company database registered in the system database.
    /// </summary>
    public class DbReg
    {
        public string Name { get; set; }
        public string Location { get; set; }
    }
}
