using System.Threading.Tasks;

namespace ZALNOLIX.Installers.Engine
{
  /// <summary>
  /// This is the engine to use for installing any type of setup.
  /// </summary>
  /// <remarks>
  /// This class uses an Async Task Based Programming (TAP) pattern. The entire design is built around an install and install session
  /// object that holds information about the current install and asynchronous operations (mostly copying but other item handlers) are 
  /// run as needed.
  /// 
  /// On another note - the design is designed around the concept of an uninstaller deleting and moving files, as well as uninstalling
  /// components. Because of this the code is tailored towards uninstall rather than installation.
  /// </remarks>
  public partial class InstallEngine
  {
        
  }
}
