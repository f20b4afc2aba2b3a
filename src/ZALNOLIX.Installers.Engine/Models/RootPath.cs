namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// The machine path a root name stands for. The key root is the install location.
    /// </summary>
    public class RootPath
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool IsKeyRoot { get; set; }
    }
}
