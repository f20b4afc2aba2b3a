namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// One progress report: the overall section count and the actions of the current section.
    /// </summary>
    public class ProgressData
    {
        public string CurrentSection { get; set; }
        public int SectionsComplete { get; set; }
        public int SectionCount { get; set; }
        public string CurrentAction { get; set; }
        public int SectionActionsComplete { get; set; }
        public int SectionActionCount { get; set; }
    }
}
