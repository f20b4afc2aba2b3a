using System;

namespace ZALNOLIX.Installers.Common.Models
{
    /// <summary>
    /// A wizard page's heading. The Func forms are read each time the page is shown, for text that
    /// depends on the run.
    /// </summary>
    public class PageInfo
    {
        public string Title { get; set; }
        public Func<string> TitleFunc { get; set; }
        public string Description { get; set; }
        public Func<string> DescriptionFunc { get; set; }
    }
}
