using Castle.Windsor;

namespace ZALNOLIX.Installers.Common.Business
{
    /// <summary>
    /// The installer's one Windsor container.
    /// </summary>
    public static class IOC
    {
        public static IWindsorContainer Default { get; } = new WindsorContainer();
    }
}
