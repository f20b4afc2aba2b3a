/*
 * Runs the install, update and remove wizard for the product and hands the user's answers to the
 * install engine. OnInitInstaller runs the start-up checks, reads the installed and new versions,
 * and sets Plan and the first page. DoForwardCmd then steps through XAML pages according to Plan
 * and the current answers. On reaching the progress page it awaits ApplyPlan and moves to the
 * final, failure or canceled page. The other base-class overrides supply the rest:
 * OnBeforeApplying checks databases and normalises paths, GetInstallConfig describes files,
 * registry values and shortcuts through an InstallBuilder, and OnConfigureEngine registers
 * Firebird and the plan-specific custom actions. The bound properties ZALNOLIXPath, FirebirdPath,
 * Paper, UpdateForms and RestoreSampleCo are the shared state that all of these read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Castle.Core.Internal;
using ZALNOLIX.Installers.Common.Business;
using ZALNOLIX.Installers.Common.Models;
using ZALNOLIX.Installers.Engine;
using ZALNOLIX.Installers.Engine.Models;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Views;

namespace ZALNOLIX.Installers.App.ViewModels
{
    /// <summary>
    /// Every wizard answer lives in a field of this class, and setters raise change notifications
    /// so bound pages and the forward button refresh. A page is identified only by its XAML file
    /// name held in CurrentPage.
    /// </summary>
    public class StandardInstallerViewModel : InstallerViewModel
    {
        private SoftwareLicense _license;
        private InstallationType _installType;
        private string _defaultZALNOLIXPath;
        private string _defaultFirebirdPath;
        private string _zalnolixPath;
        private string _firebirdPath;
        private PaperType _paper;

        /// <summary>
        /// Both are filled once in OnInitInstaller from the install info and are read-only
        /// afterwards. The welcome, final and failure page texts show them.
        /// </summary>
        private string _currentVersion, _newVersion;

        /// <summary>
        /// The two form choices are kept as opposites by both setters, so exactly one is true once
        /// either has been assigned.
        /// </summary>
        private bool _updateForms;
        private bool _restoreForms;

        private bool _restoreSampleCo;

        /// <summary>
        /// Set only when the detected state is Pre394_3. It flips ApplyPlan's third argument to
        /// false, adds ownership entries in GetInstallConfig and registers the migration action in
        /// OnConfigureEngine.
        /// </summary>
        private bool _isPre394_3;

        /// <summary>
        /// Each constant is a XAML file name, used both as a CurrentPage value and as a key in
        /// GetPageInfoDict. A new page needs a constant, an entry there and a branch in
        /// DoForwardCmd.
        /// </summary>
        private const string PAGE_INSTALL_WELCOME = "InstallWelcomePage.xaml";
        private const string PAGE_LICENSE = "LicensePage.xaml";
        private const string PAGE_FINAL = "FinalPage.xaml";
        private const string PAGE_FAILURE = "FailurePage.xaml";
        private const string PAGE_CANCELED = "CanceledPage.xaml";
        private const string PAGE_INSTALL_FIREBIRD = "InstallFirebirdPathPage.xaml";
        private const string PAGE_PAPER_TYPE = "PaperTypePage.xaml";
        private const string PAGE_INSTALL_PATH = "InstallPathPage.xaml";
        private const string PAGE_INSTALL_REVIEW = "InstallReviewPage.xaml";
        private const string PAGE_INSTALL_TYPE = "InstallTypePage.xaml";
        private const string PAGE_PROGRESS = "ProgressPage.xaml";
        private const string PAGE_UNINSTALL_WELCOME = "UninstallWelcomePage.xaml";
        private const string PAGE_UPDATE_FORMS = "UpdateFormsPage.xaml";
        private const string PAGE_UPDATE_REVIEW = "UpdateReviewPage.xaml";
        private const string PAGE_UPDATE_SAMPLE_COMPANY = "UpdateSampleCompanyPage.xaml";
        private const string PAGE_UPDATE_WELCOME = "UpdateWelcomePage.xaml";

        /// <summary>
        /// Passes the base class a fixed name, this assembly and a resource name ending in .zip. No
        /// other setup happens here; commands and properties are initialised through the OnInit
        /// overrides.
        /// </summary>
        public StandardInstallerViewModel(INavigationService navigationService, CommandLineData commandLineData)
            : base(navigationService, commandLineData, "ZALNOLIXInstaller",
                   System.Reflection.Assembly.GetAssembly(typeof (StandardInstallerViewModel)),
                   "ZALNOLIX.Installers.App.Data.ZALNOLIXNextGenInstall.zip")
        {}

        public ICommand SelectZALNOLIXPathCmd { get; private set; }
        /// <summary>
        /// Opens a WinForms folder browser that starts at the current path. Only an OK result
        /// replaces ZALNOLIXPath, so a cancel leaves the typed value untouched.
        /// </summary>
        private void DoSelectZALNOLIXPathCmd()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select the ZALNOLIX installation path",
                SelectedPath = ZALNOLIXPath
            };
            var result = dialog.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                this.ZALNOLIXPath=dialog.SelectedPath;
            }
        }

        public ICommand SelectFirebirdPathCmd { get; set; }
        /// <summary>
        /// Works the same way as the ZALNOLIX path picker, but for FirebirdPath. The path is
        /// validated later, on the Firebird page's forward step, not here.
        /// </summary>
        private void DoSelectFirebirdPathCmd()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select the Firebird installation path",
                SelectedPath = FirebirdPath
            };
            var result = dialog.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                this.FirebirdPath=dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Set once in OnInitProps. CleanInputs restores this value for a non-Custom install, which
        /// discards any path typed earlier.
        /// </summary>
        public string DefaultZALNOLIXPath
        {
            get { return _defaultZALNOLIXPath; }
            set
            {
                if (_defaultZALNOLIXPath == value) return;
                _defaultZALNOLIXPath = value;
                RaisePropertyChanged(() => DefaultZALNOLIXPath);
            }
        }

        public string DefaultFirebirdPath
        {
            get { return _defaultFirebirdPath; }
            set
            {
                if (_defaultFirebirdPath == value) return;
                _defaultFirebirdPath = value;
                RaisePropertyChanged(() => DefaultFirebirdPath);
            }
        }

        /// <summary>
        /// Raises ForwardCmd as well, so a bound forward button re-queries its state whenever the
        /// path text changes.
        /// </summary>
        public string ZALNOLIXPath
        {
            get { return _zalnolixPath; }
            set
            {
                if (_zalnolixPath == value) return;
                _zalnolixPath = value;
                RaisePropertyChanged(() => ZALNOLIXPath);
                RaisePropertyChanged(() => ForwardCmd);
            }
        }

        public string FirebirdPath
        {
            get { return _firebirdPath; }
            set
            {
                if (_firebirdPath == value) return;
                _firebirdPath = value;
                RaisePropertyChanged(() => FirebirdPath);
                RaisePropertyChanged(() => ForwardCmd);
            }
        }

        public PaperType Paper
        {
            get { return _paper; }
            set {
                if (_paper == value) return;
                _paper = value;
                RaisePropertyChanged(() => Paper);
            }
        }

        public string DatabasePath
        {
            // For Install the database folder is "Database" under the chosen path, for example
            // C:\Apps\X becomes C:\Apps\X\Database. Otherwise it is looked up from the existing
            // install, so it is only meaningful once UpdateZALNOLIXPath has run.
            get { return Plan == InstallPlan.Install ? Path.Combine(ZALNOLIXPath, "Database") : InstallUtil.GetDatabasePathFromInstall(ZALNOLIXPath); }
        }

        /// <summary>
        /// ForwardCmd is raised because CanForwardCmd on the license page enables moving on only
        /// when the value is Accepted.
        /// </summary>
        public SoftwareLicense License
        {
            get { return _license; }
            set
            {
                if (_license == value)
                    return;

                _license = value;
                RaisePropertyChanged(() => ForwardCmd);
                RaisePropertyChanged(() => License);
            }
        }

        public InstallationType InstallType
        {
            get { return _installType; }
            set
            {
                if (_installType == value)
                    return;

                _installType = value;
                // Paper follows the chosen type: StandardA4 gives A4, and every other type,
                // including Custom, gives Letter. A non-Custom install skips the paper page, so
                // this is the paper it ends up with.
                Paper = InstallType == InstallationType.StandardA4 ? PaperType.A4 : PaperType.Letter;
                RaisePropertyChanged(() => InstallType);
                // On the type page the button reads Install for a standard type and Next for
                // Custom, so its text must refresh here.
                RaisePropertyChanged(() => ForwardBtnText);
            }
        }

        public string CurrentVersion { get { return _currentVersion; } }
        public string NewVersion { get { return _newVersion; } }

        /// <summary>
        /// Setting UpdateForms to true makes RestoreForms false, and the reverse. All three
        /// dependent properties are raised from either setter.
        /// </summary>
        public bool UpdateForms
        {
            get { return _updateForms; }
            set
            {
                if (_updateForms == value) return;

                _updateForms = value;
                _restoreForms = !value;

                RaisePropertyChanged(() => UpdateForms);
                RaisePropertyChanged(() => RestoreForms);
                RaisePropertyChanged(() => FormsActionText);
            }
        }
        public bool RestoreForms
        {
            get { return _restoreForms; }
            set
            {
                if (_restoreForms == value) return;

                _restoreForms = value;
                // Mirrors UpdateForms: the opposite flag is written to the field directly, so each
                // setter raises notifications for both properties.
                _updateForms = !value;

                RaisePropertyChanged(() => UpdateForms);
                RaisePropertyChanged(() => RestoreForms);
                RaisePropertyChanged(() => FormsActionText);
            }
        }

        /// <summary>
        /// RestoreSampleCo and DontRestoreSampleCo are two bindable views of the single field
        /// _restoreSampleCo. The value decides whether the restore action is registered in
        /// OnConfigureEngine.
        /// </summary>
        public bool RestoreSampleCo
        {
            get { return _restoreSampleCo; }
            set
            {
                if(_restoreSampleCo == value) return;

                _restoreSampleCo = value;
                RaisePropertyChanged(()=>RestoreSampleCo);
                RaisePropertyChanged(()=>DontRestoreSampleCo);
                RaisePropertyChanged(()=>SampleCoActionText);
            }
        }
        public bool DontRestoreSampleCo
        {
            get { return !_restoreSampleCo; }
            set
            {
                // The guard compares against the inverted field. For example, with the field true,
                // setting DontRestoreSampleCo to false is a no-op.
                if(!_restoreSampleCo == value) return;

                _restoreSampleCo = !value;
                RaisePropertyChanged(()=>RestoreSampleCo);
                RaisePropertyChanged(()=>DontRestoreSampleCo);
                RaisePropertyChanged(()=>SampleCoActionText);
            }
        }

        /// <summary>
        /// Derived only from RestoreSampleCo, and refreshed by both of its setters.
        /// </summary>
        public string SampleCoActionText { get => RestoreSampleCo ? "Restore Sample Company Database" : "Don't Restore Sample Company Database"; }

        public string FormsActionText
        {
            get
            {
                // Since the form flags are opposites, this yields "Update Customized Forms"
                // exactly when UpdateForms is true.
                return RestoreForms ? "Restore Default Forms" : "Update Customized Forms";
            }
        }

        /// <summary>
        /// Both folder pickers can always run. Forward navigation rules live in CanForwardCmd
        /// instead.
        /// </summary>
        protected override void OnInitCommands()
        {
            SelectZALNOLIXPathCmd = new RelayCommand(DoSelectZALNOLIXPathCmd, () => true);
            SelectFirebirdPathCmd = new RelayCommand(DoSelectFirebirdPathCmd, () => true);
        }

        /// <summary>
        /// The license page blocks forward until the license is Accepted. The progress page always
        /// blocks it, so the install cannot be started twice while ApplyPlan is running. Every
        /// other page allows it.
        /// </summary>
        protected override bool CanForwardCmd()
        {
            switch (CurrentPage)
            {
                case PAGE_LICENSE:
                    return License == SoftwareLicense.Accepted;
                case PAGE_PROGRESS:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Advances CurrentPage from the current page. If the new page is the progress page, the
        /// same call runs the plan and then sets the outcome page. The paths are: Install standard
        /// is welcome, license, type, progress; Install custom is welcome, license, type, path,
        /// paper, Firebird, review, progress; Update is welcome, license, paper, forms, sample
        /// company, review, progress; Remove is welcome, confirm, progress.
        /// </summary>
        public override async Task DoForwardCmd()
        {
            switch (CurrentPage)
            {
                case PAGE_UPDATE_WELCOME:
                case PAGE_INSTALL_WELCOME:
                    CurrentPage = PAGE_LICENSE;
                    break;
                case PAGE_LICENSE:
                    // An Update never shows the type, path or Firebird pages; it goes from the
                    // license straight to the paper size.
                    CurrentPage = Plan == InstallPlan.Install
                                      ? PAGE_INSTALL_TYPE
                                      : PAGE_PAPER_TYPE;
                    break;
                case PAGE_INSTALL_TYPE:
                    // A standard type starts the install right away with the default paths and the
                    // paper chosen by the InstallType setter.
                    CurrentPage = InstallType == InstallationType.Custom
                                      ? PAGE_INSTALL_PATH
                                      : PAGE_PROGRESS;
                    break;
                case PAGE_INSTALL_PATH:
                    // If validation fails the page stays the same, and the progress check below
                    // does not fire.
                    if (InstallUtil.ValidatePath(ZALNOLIXPath, "ZALNOLIX"))
                    {
                        CurrentPage = PAGE_PAPER_TYPE;
                    }
                    break;
                case PAGE_PAPER_TYPE:
                    // The paper page is shared: an Install continues to the Firebird path, while
                    // an Update continues to the form choices.
                    CurrentPage = Plan == InstallPlan.Install
                                      ? PAGE_INSTALL_FIREBIRD
                                      : PAGE_UPDATE_FORMS;
                    break;
                case PAGE_INSTALL_FIREBIRD:
                    // Same as the install path: an invalid Firebird path keeps the user on this
                    // page.
                    if (InstallUtil.ValidatePath(FirebirdPath, "Firebird"))
                    {
                        CurrentPage = PAGE_INSTALL_REVIEW;
                    }

                    break;
                case PAGE_INSTALL_REVIEW:
                    CurrentPage = PAGE_PROGRESS;
                    break;
                case PAGE_UPDATE_FORMS:
                    CurrentPage = PAGE_UPDATE_SAMPLE_COMPANY;
                    break;
                case PAGE_UPDATE_SAMPLE_COMPANY:
                    CurrentPage = PAGE_UPDATE_REVIEW;
                    break;
                case PAGE_UPDATE_REVIEW:
                    CurrentPage = PAGE_PROGRESS;
                    break;
                case PAGE_UNINSTALL_WELCOME:
                    // A Yes answer continues to the progress page and the removal runs in this
                    // same call.
                    var result = MessageBox.Show("Uninstall will permanently remove ZALNOLIX Manufacturing and all your data\r\n\r\nAre you sure you wish to uninstall ZALNOLIX?", "Confirm Uninstallation", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        CurrentPage = PAGE_PROGRESS;
                    }
                    else
                    {
                        // Declining exits the installer, and the return skips the progress check.
                        Shutdown();
                        return;
                    }
                    break;
                case PAGE_FINAL:
                // The outcome pages have nothing after them; forward closes the installer.
                case PAGE_FAILURE:
                case PAGE_CANCELED:
                    Shutdown();
                    return;
            }

            // Runs only when this call has just moved onto the progress page. Arriving here by any
            // other route does not start the plan.
            if (CurrentPage == PAGE_PROGRESS)
            {
                // The third argument is false only for an update of a pre-394.3 install. The await
                // keeps the wizard on the progress page until the engine finishes.
                await ApplyPlan("{65775C6C-310B-4587-86C5-67312FDADD49}", "ZALNOLIX Manufacturing", !_isPre394_3);

                // Canceled counts only if the run did not also succeed: Canceled with Success
                // shows the final page. Not successful and not canceled shows the failure page.
                if (Canceled && !Success)
                {
                    CurrentPage = PAGE_CANCELED;
                }
                else if (Success)
                {
                    CurrentPage = PAGE_FINAL;
                }
                else
                {
                    CurrentPage = PAGE_FAILURE;
                }
            }
        }

        /// <summary>
        /// Install is shown where the next forward click starts the install: the type page with a
        /// standard type, or the install review page. The other labels depend only on the page.
        /// </summary>
        protected override string GetForwardBtnText()
        {
            if ((CurrentPage == PAGE_INSTALL_TYPE && InstallType != InstallationType.Custom) || CurrentPage == PAGE_INSTALL_REVIEW)
            {
                return "Install";
            }

            switch (CurrentPage)
            {
                case PAGE_UPDATE_REVIEW:
                    return "Update";
                case PAGE_UNINSTALL_WELCOME:
                    return "Remove";
                case PAGE_FINAL:
                case PAGE_FAILURE:
                case PAGE_CANCELED:
                    return "Finish";
                default:
                    return "Next";
            }
        }

        /// <summary>
        /// Builds a new list on each call from bare file names with no folder part: the installer's
        /// own executables, configs and the assemblies they load.
        /// </summary>
        protected override List<string> GetTempFileList()
        {
            var list = new List<string>();

            list.Add("Castle.Core.dll");
            list.Add("Castle.Windsor.dll");
            list.Add("CommonServiceLocator.dll");
            list.Add("ZALNOLIX.Installers.App.exe");
            list.Add("ZALNOLIX.Installers.App.exe.config");
            list.Add("ZALNOLIX.Installers.Cleanup.exe");
            list.Add("ZALNOLIX.Installers.Cleanup.exe.config");
            list.Add("ZALNOLIX.Installers.Engine.dll");
            list.Add("ZALNOLIX.Installers.Common.dll");
            list.Add("ZALNOLIXInstallerLib.dll");
            list.Add("FirebirdSql.Data.FirebirdClient.dll");
            list.Add("GalaSoft.MvvmLight.dll");
            list.Add("GalaSoft.MvvmLight.Extras.dll");
            list.Add("GalaSoft.MvvmLight.Platform.dll");
            list.Add("ICSharpCode.SharpZipLib.dll");
            list.Add("Interop.IWshRuntimeLibrary.dll");
            list.Add("Newtonsoft.Json.dll");
            list.Add("System.Buffers.dll");
            list.Add("System.Memory.dll");
            list.Add("System.Numerics.Vectors.dll");
            list.Add("System.Runtime.CompilerServices.Unsafe.dll");
            list.Add("System.Threading.Tasks.Extensions.dll");
            list.Add("System.Windows.Interactivity.dll");

            return list;
        }

        /// <summary>
        /// Start-up checks run in order, and each failing one shows its message, shuts down and
        /// returns. The checks are: another installer process, an obsolete install, a client
        /// install, and the version comparison. The version values are read before the plan is
        /// chosen so that all later messages can show them.
        /// </summary>
        protected override void OnInitInstaller()
        {
            if (InstallUtil.IsProcessRunning("ZALNOLIX.Installers.App"))
            {
                ShowErrorAndShutdown("The ZALNOLIX Manufacturing installer is already running.");
                return;
            }

            if(InstallUtil.IsObsoleteZALNOLIXInstalled())
            {
                ShowErrorAndShutdown("A version of ZALNOLIX Manufacturing is already installed on this computer.  You must go to Windows - Control Panel - Add/Remove Programs and remove 'ZALNOLIX Manufacturing (NextGen)'.  If not found, remove 'Dorbezo SME' instead.  After doing so, run this installation program (dbanextgen.exe) again.");
                return;
            }

            if (InstallUtil.IsClientInstalled() || InstallUtil.IsBetaClientInstalled())
            {
                ShowErrorAndShutdown("This PC has a ZALNOLIX Client installed. To update your system, you must run this exe on your server.");
                return;
            }

            // The new version comes from the payload executable under TempPath, so the payload
            // must already be unpacked when this runs.
            var newExePath = Path.Combine(TempPath, "ZALNOLIXNextGen", "ejsme.exe");
            var info = InstallUtil.GetInstallInfo(newExePath);

            _currentVersion = info.InstalledVerShort;
            RaisePropertyChanged(() => CurrentVersion);
            _newVersion = info.NewVerShort;
            RaisePropertyChanged(() => NewVersion);

            // A remove request skips the version comparison entirely; the only extra check is that
            // no beta install is present.
            if (UninstallArg)
            {
                if (InstallUtil.IsBetaZALNOLIXInstalled())
                {
                    ShowErrorAndShutdown("Please uninstall ZALNOLIX Manufacturing (Beta) before uninstalling ZALNOLIX Manufacturing");
                    return;
                }

                Plan = InstallPlan.Remove;
            }
            else
            {	            

                // The default case's throw sits inside this try. An unknown state, like any
                // exception from GetCurrentInstallState, therefore ends as an error message and a
                // shutdown rather than a crash.
                try
                {
                    switch (InstallUtil.GetCurrentInstallState(info))
                    {
                        case CurrentInstallState.Same:
                            // The {0}, {1} and {2} placeholders in these messages are filled by
                            // GetInstallerVersionError from info.
                            ShowErrorAndShutdown(GetInstallerVersionError("Your system is already on version {0}.  The installation will now be cancelled.", info));
                            return;
                        case CurrentInstallState.Newer:
                            ShowErrorAndShutdown(GetInstallerVersionError("Your current system is version {0}.\r\nThis update is for installation of version {1}.\r\n\r\nYou cannot go backwards with the update version.  Because you are already on a more recent version than this update's version, the installation will now be cancelled.", info));
                            return;
                        case CurrentInstallState.TooOld:
                            ShowErrorAndShutdown(GetInstallerVersionError("CONTACT ZALNOLIX SUPPORT\r\n\r\nVersion '{1}' cannot be installed unless you are currently on Version '{2}'.  Please contact ZALNOLIX support via a support ticket or email support@vendor.example and we will send you alternative links and instructions for updating to Version {1}.", info));
                            return;
                        case CurrentInstallState.NotInstalled:
                            Plan = InstallPlan.Install;
                            break;
                        case CurrentInstallState.Older:
                            Plan = InstallPlan.Update;
                            break;
                        // Still an Update, but the flag changes ApplyPlan's argument, the install
                        // configuration and the registered actions.
                        case CurrentInstallState.Pre394_3:
                            Plan = InstallPlan.Update;
                            _isPre394_3 = true;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (Exception ex)
                {
                    ShowErrorAndShutdown(ex.Message);
                    return;
                }
            }

            // For Update and Remove this swaps the default path for the registered install path.
            // It must run before the system database check below, because DatabasePath is derived
            // from ZALNOLIXPath outside an Install plan.
            if (!UpdateZALNOLIXPath())
            {
                return;
            }

            string problemFile;
            // Only an Update checks the system database. The out value problemFile is shown as the
            // whole error message.
            if (Plan == InstallPlan.Update && InstallUtil.SysDbContainsMissingDb(DatabasePath, out problemFile))
            {
                ShowErrorAndShutdown(problemFile);
                return;
            }

            // The first page shown depends only on Plan. From then on DoForwardCmd controls
            // navigation.
            switch (Plan)
            {
                case InstallPlan.Install:
                    CurrentPage = PAGE_INSTALL_WELCOME;
                    break;
                case InstallPlan.Update:
                    CurrentPage = PAGE_UPDATE_WELCOME;
                    break;
                case InstallPlan.Remove:
                    CurrentPage = PAGE_UNINSTALL_WELCOME;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Describes what to lay down, all taken from the unpacked payload in TempPath. Named roots
        /// such as INSTALL_ROOT and DB_ROOT are declared first, and later entries refer to them by
        /// name.
        /// </summary>
        protected override InstallConfiguration GetInstallConfig()
        {
            // Only one paper variant of the reports is used. For example, Letter selects
            // TempPath\ZALNOLIXNextGenReports\CurrentLetter.
            var reportsDir = Path.Combine(TempPath, "ZALNOLIXNextGenReports", Paper == PaperType.Letter ? "CurrentLetter" : "CurrentA4");

            var installBuilder = new InstallBuilder(TempPath);
            installBuilder.SetInstallationInfo(new InstallationInfo
            {
                DisplayName = "ZALNOLIX Manufacturing",
                Publisher = "ZALNOLIX Software, Inc.",
                VersionInfo = InstallUtil.GetZALNOLIXVersion(InstallUtil.GetFileVersion(Path.Combine(TempPath, "ZALNOLIXNextGen", "ejsme.exe"))),
                ProductCode = "{65775C6C-310B-4587-86C5-67312FDADD49}",
                IconFile = "ejsme.exe"
            });
            installBuilder.AddKeyRootPath("INSTALL_ROOT", ZALNOLIXPath);
            installBuilder.AddRootPath("DB_ROOT", DatabasePath);
            installBuilder.AddRootPath("DESKTOP_ROOT", Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
            installBuilder.AddRootPath("STARTMENU_ROOT", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "ZALNOLIX Manufacturing"));
            // The whole program folder is added at the install root itself, which is why the
            // relative path is empty.
            installBuilder.AddDirectoryToRoot("INSTALL_ROOT", Path.Combine(TempPath, "ZALNOLIXNextGen"), "", true);
            // The same reports folder is added twice with different flags: once to Reports, and
            // once to a Reports subfolder named after the paper.
            installBuilder.AddDirectoryToRoot("INSTALL_ROOT", reportsDir, "Reports", false);
            installBuilder.AddDirectoryToRoot("INSTALL_ROOT", reportsDir, Paper == PaperType.Letter ? @"Reports\CurrentLetter" : @"Reports\CurrentA4", true);
            // The databases are placed under DB_ROOT, which comes from DatabasePath. For an
            // Install that is the Database folder under ZALNOLIXPath.
            installBuilder.AddFileToRoot("DB_ROOT", Path.Combine(TempPath, "ZALNOLIXNextGenDatabases", "ejdb.fdb"), "", false);
            installBuilder.AddFileToRoot("DB_ROOT", Path.Combine(TempPath, "ZALNOLIXNextGenDatabases", "System.fdb"), "", false);
            installBuilder.AddFileToRoot("DB_ROOT", Path.Combine(TempPath, "ZALNOLIXNextGenDatabases", "Demo", "ejdb.fdb"), "Demo", false);
            // The demo database is added a second time, inside the install root under
            // CurrentSampleCo\Data.
            installBuilder.AddFileToRoot("INSTALL_ROOT", Path.Combine(TempPath, "ZALNOLIXNextGenDatabases", "Demo", "ejdb.fdb"), @"CurrentSampleCo\Data", true);
            installBuilder.AddRegEntry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Dorbezo Software Ltd\Dorbezo SME\2003", "AppPath", ZALNOLIXPath);
            // Paper.ToString() stores the enum member name, so the value follows the member names
            // of PaperType.
            installBuilder.AddRegEntry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Dorbezo Software Ltd\Dorbezo SME\2003", "PaperSize", Paper.ToString());
            installBuilder.AddRegEntry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Dorbezo Software Ltd\Dorbezo SME\2003", "NextUpdateCheck", "01/01/2003");
            ConfigureDesktopShortcuts(installBuilder);
            ConfigureStartMenuShortcuts(installBuilder);

            // Configuration is read only after every root, file, registry entry and shortcut has
            // been added. The pre-394.3 ownership entries are then added to that same object.
            var retVal = installBuilder.Configuration;

            if (_isPre394_3)
            {
                InstallUtil.AddPre394_3DirAndRegOwnership(retVal, ZALNOLIXPath);
            }

            return retVal;
        }

        /// <summary>
        /// Runs checks that can stop the plan by returning an unsuccessful OperationResult. Inputs
        /// are normalised only when every check passes; an early return leaves the paths as typed.
        /// </summary>
        protected override async Task<OperationResult> OnBeforeApplying()
        {
            if (Plan == InstallPlan.Update)
            {
                List<DbReg> dbList;
                try
                {
                    // A failure to read the list is wrapped with a fixed message, and the original
                    // exception is kept as the inner one.
                    dbList = await InstallUtil.GetDbRegListAsync(DatabasePath);
                }
                catch (Exception ex)
                {
                    return new OperationResult(new Exception("Failed to load database list", ex));
                }

                foreach (var reg in dbList)
                {
                    // Each registered database location is checked in turn. The first unsuccessful
                    // response is returned as is, so the later databases are not checked.
                    var response = InstallUtil.CheckDowngrade(reg.Location, false);
                    if (!response.Success)
                    {
                        return response;
                    }
                }
            }

            // Runs for both Update and Remove, since an Install has no existing databases yet.
            if (Plan != InstallPlan.Install)
            {
                var response = await InstallUtil.CheckDbConnections(DatabasePath);
                if (!response.Success)
                {
                    return response;
                }
            }

            // Runs last so that the paths are finalised just before success is reported.
            CleanInputs();
            return new OperationResult(true);
        }

        /// <summary>
        /// Registers the work around the file copy. The trailing plan arguments of each Add call
        /// list the plans in which that step applies.
        /// </summary>
        protected override void OnConfigureEngine()
        {
            // Every value is read from the view model now. This covers Plan, the paths, Paper and
            // both choices, and the custom actions use these values.
            var customActions = new InstallerCustomActions(Engine, new CustomActionsConfig
            {
                ProductType = ProductType.Standard,
                Plan = Plan,
                TempPath = TempPath,
                ZALNOLIXPath = ZALNOLIXPath,
                DatabasePath = DatabasePath,
                FirebirdPath = FirebirdPath,
                Paper = Paper,
                RestoreSampleCo = RestoreSampleCo,
                UpdateForms = UpdateForms
            });

            var exe = Path.Combine(TempPath, "SupportFiles", "Firebird.exe");

            // FirebirdPath is quoted in the argument string, so a folder name with spaces stays
            // one argument. The detect and disk-requirement callbacks come from the custom
            // actions.
            Engine.AddEmbeddedExeInstall("Firebird", exe, "/SILENT /DIR=\"" + FirebirdPath + "\" /NORESTART /NOCPL", null, ExeInstallType.Install, customActions.DetectFirebird, customActions.CalcFirebirdDiskReq);

            // These steps apply only to an Install, except the BDE settings update, which is
            // tagged for Install and Update.
            Engine.AddAfterApplyAction("Install BDE", customActions.InstallBdeAsync, customActions.CalcBdeDiskReq, InstallPlan.Install);
            Engine.AddAfterApplyAction("Update BDE settings", customActions.UpdateBdeSettingsAsync, null, InstallPlan.Install, InstallPlan.Update);
            Engine.AddAfterApplyAction("Updating BDE Uninstall info", customActions.UpdateBDEUninstallInfoAsync, null, InstallPlan.Install);
            Engine.AddAfterApplyAction("Creating DBPath.txt file", customActions.CreateDbPathFileAsync, null, InstallPlan.Install);
            Engine.AddAfterApplyAction("Creating main company alias", customActions.CreateMainCompanyAliasAsync, null, InstallPlan.Install);
            Engine.AddAfterApplyAction("Creating sample company alias", customActions.CreateSampleCompanyAliasAsync, null, InstallPlan.Install);
            Engine.AddAfterApplyAction("Updating System Database", customActions.UpdateSysDbAsync, customActions.CalcUpdateSysDbDiskReq, InstallPlan.Install);
            Engine.AddAfterApplyAction("Fingerprinting main company database", customActions.FingerprintMainDbAsync, null, InstallPlan.Install);
            Engine.AddAfterApplyAction("Fingerprinting sample company database", customActions.FingerprintDemoDbAsync, null, InstallPlan.Install);

            // The two conditional registrations depend on state fixed before this call: the
            // detected version and the sample company choice.
            if (_isPre394_3)
            {
                Engine.AddAfterApplyAction("Migrating Pre 394.3 install", customActions.MigratePre394_3Async, customActions.CalcMigratePre394_3DiskReq, InstallPlan.Update);
            }

            if (RestoreSampleCo)
            {
                Engine.AddAfterApplyAction("Restoring sample company database", customActions.RestoreSampleCompanyDbAsync, customActions.CalcRestoreSampleCompanyDbDiskReq, InstallPlan.Update);
            }

            Engine.AddAfterApplyAction("Updating databases", customActions.UpdateDatabasesAsync, customActions.CalcUpdateDatabasesDiskReq, InstallPlan.Update);
            // Both form choices use ModifyFormsAsync. Only the step's title follows UpdateForms;
            // the action itself gets the choice through the config.
            Engine.AddAfterApplyAction(UpdateForms ? "Updating customized forms" : "Restoring default forms", customActions.ModifyFormsAsync, customActions.CalcModifyFormsDiskReq, InstallPlan.Update);
            Engine.AddAfterApplyAction("Remove Legacy Client", customActions.RemoveLegacyClientAsync, customActions.CalcRemoveLegacyClientReqAsync, InstallPlan.Update);

            // Remove Logic
            Engine.AddBeforeApplyAction("Delete Scheduled Backup Schedules", customActions.RemovedScheduledBackupsAsync, null, InstallPlan.Remove);
            // The removal steps come after the apply, apart from the scheduled-backup deletion,
            // which is registered as a before-apply step above.
            Engine.AddAfterApplyAction("Removing main company alias", customActions.RemoveMainCompanyAliasAsync, null, InstallPlan.Remove);
            Engine.AddAfterApplyAction("Removing sample company alias", customActions.RemoveSampleCompanyAliasAsync, null, InstallPlan.Remove);
            Engine.AddAfterApplyAction("Uninstall BDE", customActions.UninstallBDEAsync, customActions.CalcUninstallBDEDiskReq, InstallPlan.Remove);
        }

        /// <summary>
        /// Sets the defaults used before any page is shown. The install paths start under the
        /// 32-bit Program Files folder.
        /// </summary>
        protected override void OnInitProps()
        {
            var dirProgFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            License = SoftwareLicense.NotAccepted;
            // This sets Paper to Letter through the InstallType setter. The next assignments then
            // overwrite it with the stored paper size setting, so that setting wins.
            InstallType = InstallationType.StandardLetter;
            DefaultZALNOLIXPath = Path.Combine(dirProgFiles, "ZALNOLIX Manufacturing");
            ZALNOLIXPath = DefaultZALNOLIXPath;
            DefaultFirebirdPath = Path.Combine(dirProgFiles, "Firebird", "Firebird_1_5");
            FirebirdPath = DefaultFirebirdPath;
            Paper = InstallUtil.GetPaperSizeSetting();

            // Assigning RestoreForms makes UpdateForms false, so the default action is restoring
            // the default forms.
            RestoreForms = true;
            RestoreSampleCo = true;
        }

        /// <summary>
        /// Maps each page constant to its title and description. The Func variants are evaluated
        /// when read, so they show the versions and Plan that are current at that time.
        /// </summary>
        protected override Dictionary<string, PageInfo> GetPageInfoDict()
        {
            var retVal = new Dictionary<string, PageInfo>();
            retVal.Add(PAGE_INSTALL_WELCOME, new PageInfo
            {
                Title = "Welcome to the ZALNOLIX Manufacturing Installation Wizard",
                DescriptionFunc = () => string.Format("This wizard will install ZALNOLIX Manufacturing (Build {0}) on your computer", NewVersion)
            });
            retVal.Add(PAGE_UPDATE_WELCOME, new PageInfo
            {
                Title = "Welcome to the ZALNOLIX Manufacturing Update Wizard",
                DescriptionFunc = () => string.Format("This wizard will update ZALNOLIX Manufacturing from Build {0} to Build {1}", CurrentVersion, NewVersion)
            });
            retVal.Add(PAGE_UNINSTALL_WELCOME, new PageInfo
            {
                Title = "Welcome to the ZALNOLIX Manufacturing Uninstall Wizard",
                Description = "This wizard will remove ZALNOLIX Manufacturing from your computer"
            });
            retVal.Add(PAGE_LICENSE, new PageInfo
            {
                Title = "License Agreement",
                Description = "Please review the following license agreement"
            });
            retVal.Add(PAGE_INSTALL_TYPE, new PageInfo
            {
                Title = "Installation Type",
                Description = "How do you want ZALNOLIX and Firebird installed?"
            });
            retVal.Add(PAGE_INSTALL_PATH, new PageInfo
            {
                Title = "ZALNOLIX Installation Path",
                Description = "Where do you want to install ZALNOLIX Manufacturing?"
            });
            retVal.Add(PAGE_PAPER_TYPE, new PageInfo
            {
                Title = "Paper Size",
                Description = "What paper size do you use?"
            });
            retVal.Add(PAGE_INSTALL_FIREBIRD, new PageInfo
            {
                Title = "Firebird Installation Path",
                Description = "Where do you want to install the Firebird database?"
            });
            retVal.Add(PAGE_INSTALL_REVIEW, new PageInfo
            {
                Title = "Installation Review",
                Description = "Please review your custom settings"
            });
            retVal.Add(PAGE_PROGRESS, new PageInfo
            {
                Title = "Progress",
                Description = ""
            });
            retVal.Add(PAGE_UPDATE_FORMS, new PageInfo
            {
                Title = "Forms Update",
                Description = "This process updates form layouts."
            });
            retVal.Add(PAGE_UPDATE_SAMPLE_COMPANY, new PageInfo
            {
                Title = "Restore Sample Company Data",
                Description = "The Sample Company provides system setup reference and should always be restored."
            });
            retVal.Add(PAGE_UPDATE_REVIEW, new PageInfo
            {
                Title = "Review Settings",
                Description = "Please review your settings before the update begins"
            });                  
            // The three outcome pages share one pattern: a title built from ActionName and a
            // description chosen by Plan. Any other Plan value throws.
            retVal.Add(PAGE_FINAL, new PageInfo
            {
                TitleFunc = () => string.Format("{0} Completed", ActionName),
                DescriptionFunc = () =>
                {
                    switch (Plan)
                    {
                        case InstallPlan.Install:
                            return string.Format("ZALNOLIX Manufacturing has been successfully installed on your computer (Build {0})", NewVersion);
                        case InstallPlan.Update:
                            return string.Format("ZALNOLIX Manufacturing has been successfully updated to Build {0}", NewVersion);
                        case InstallPlan.Remove:
                            return "ZALNOLIX Manufacturing has been successfully removed from your computer";
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            });
            retVal.Add(PAGE_FAILURE, new PageInfo
            {
                TitleFunc = () => string.Format("{0} failure", ActionName),
                DescriptionFunc = () =>
                {
                    switch (Plan)
                    {
                        case InstallPlan.Install:
                            return "The installation process did not complete";
                        case InstallPlan.Update:
                            return string.Format("The update process did not complete and your system has reverted back to the original version Build {0}", CurrentVersion);
                        case InstallPlan.Remove:
                            return "The removal process did not complete";
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            });
            // Canceled and failure currently use the same description texts for each plan. Only
            // the title differs.
            retVal.Add(PAGE_CANCELED, new PageInfo
            {
                TitleFunc = () => string.Format("{0} canceled", ActionName),
                DescriptionFunc = () =>
                {
                    switch (Plan)
                    {
                        case InstallPlan.Install:
                            return "The installation process did not complete";
                        case InstallPlan.Update:
                            return string.Format("The update process did not complete and your system has reverted back to the original version Build {0}", CurrentVersion);
                        case InstallPlan.Remove:
                            return "The removal process did not complete";
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            });

            return retVal;
        }

        /// <summary>
        /// An Install keeps the chosen path. Update and Remove take the path of the existing
        /// install, and an empty result stops the installer. Returning false tells the caller that
        /// shutdown has already begun.
        /// </summary>
        private bool UpdateZALNOLIXPath()
        {
            if (Plan == InstallPlan.Install)
            {
                return true;
            }

            var installPath = InstallUtil.GetInstallPath();

            if (string.IsNullOrEmpty(installPath))
            {
                ShowErrorAndShutdown("Unable to find the ZALNOLIX Manufacturing registry key");
                return false;
            }

            // Going through the setter also raises the ForwardCmd notification. DatabasePath for
            // Update and Remove is looked up from this path.
            ZALNOLIXPath = installPath;
            return true;
        }

        /// <summary>
        /// Adds two desktop shortcuts to the same executable in the install root. The Sample
        /// Company one differs only by the DEMO argument.
        /// </summary>
        private static void ConfigureDesktopShortcuts(InstallBuilder installBuilder)
        {
            installBuilder.AddShortcutToRoot("DESKTOP_ROOT", new ShortcutInfo
            {
                Name = "ZALNOLIX Main Company",
                Description = "ZALNOLIX Manufacturing Next Generation",
                TargetRootName = "INSTALL_ROOT",
                TargetRelativePath = "",
                TargetFileName = "ejsme.exe",
                Arguments = "",
                WorkingRootName = "INSTALL_ROOT",
                WorkingRelativePath = "",
                IconRootName = "INSTALL_ROOT",
                IconRelativePath = "",
                IconFileName = "ejsme.exe",
                RelativePath = ""
            }, true);
            installBuilder.AddShortcutToRoot("DESKTOP_ROOT", new ShortcutInfo
            {
                Name = "ZALNOLIX Sample Company",
                Description = "ZALNOLIX Manufacturing Next Generation",
                TargetRootName = "INSTALL_ROOT",
                TargetRelativePath = "",
                TargetFileName = "ejsme.exe",
                Arguments = "DEMO",
                WorkingRootName = "INSTALL_ROOT",
                WorkingRelativePath = "",
                IconRootName = "INSTALL_ROOT",
                IconRelativePath = "",
                IconFileName = "ejsme.exe",
                RelativePath = ""
            }, true);
        }

        /// <summary>
        /// Adds seven Start menu shortcuts. The first two mirror the desktop pair, and the others
        /// set RelativePath to Utilities.
        /// </summary>
        private static void ConfigureStartMenuShortcuts(InstallBuilder installBuilder)
        {
            installBuilder.AddShortcutToRoot("STARTMENU_ROOT", new ShortcutInfo
            {
                Name = "ZALNOLIX Main Company",
                Description = "Run ZALNOLIX Manufacturing using the Main Company database",
                TargetRootName = "INSTALL_ROOT",
                TargetRelativePath = "",
                TargetFileName = "ejsme.exe",
                Arguments = "",
                WorkingRootName = "INSTALL_ROOT",
                WorkingRelativePath = "",
                IconRootName = "INSTALL_ROOT",
                IconRelativePath = "",
                IconFileName = "ejsme.exe",
                RelativePath = ""
            }, true);
            installBuilder.AddShortcutToRoot("STARTMENU_ROOT", new ShortcutInfo
            {
                Name = "ZALNOLIX Sample Company",
                Description = "Run ZALNOLIX Manufacturing using the Sample Company database",
                TargetRootName = "INSTALL_ROOT",
                TargetRelativePath = "",
                TargetFileName = "ejsme.exe",
                Arguments = "DEMO",
                WorkingRootName = "INSTALL_ROOT",
                WorkingRelativePath = "",
                IconRootName = "INSTALL_ROOT",
                IconRelativePath = "",
                IconFileName = "ejsme.exe",
                RelativePath = ""
            }, true);
            // This is the only shortcut whose target, working folder and icon sit in the Updates
            // subfolder of the install root.
            installBuilder.AddShortcutToRoot("STARTMENU_ROOT", new ShortcutInfo
            {
                Name = "Check for Updates",
                Description = "Check for updates to ZALNOLIX Manufacturing",
                TargetRootName = "INSTALL_ROOT",
                TargetRelativePath = "Updates",
                TargetFileName = "chkupd.exe",
                Arguments = "SME",
                WorkingRootName = "INSTALL_ROOT",
                WorkingRelativePath = "Updates",
                IconRootName = "INSTALL_ROOT",
                IconRelativePath = "Updates",
                IconFileName = "chkupd.exe",
                RelativePath = "Utilities"
            }, true);
            // FBStart and FBStop run the same FBStart.exe and differ only by the argument: 1 for
            // start, 0 for stop.
            installBuilder.AddShortcutToRoot("STARTMENU_ROOT", new ShortcutInfo
            {
                Name = "FBStart",
                Description = "Start the Firebird database server",
                TargetRootName = "INSTALL_ROOT",
                TargetRelativePath = "",
                TargetFileName = "FBStart.exe",
                Arguments = "1",
                WorkingRootName = "INSTALL_ROOT",
                WorkingRelativePath = "",
                IconRootName = "INSTALL_ROOT",
                IconRelativePath = "",
                IconFileName = "FBStart.exe",
                RelativePath = "Utilities"
            }, true);
            installBuilder.AddShortcutToRoot("STARTMENU_ROOT", new ShortcutInfo
            {
                Name = "FBStop",
                Description = "Stop the Firebird database server",
                TargetRootName = "INSTALL_ROOT",
                TargetRelativePath = "",
                TargetFileName = "FBStart.exe",
                Arguments = "0",
                WorkingRootName = "INSTALL_ROOT",
                WorkingRelativePath = "",
                IconRootName = "INSTALL_ROOT",
                IconRelativePath = "",
                IconFileName = "FBStart.exe",
                RelativePath = "Utilities"
            }, true);
            installBuilder.AddShortcutToRoot("STARTMENU_ROOT", new ShortcutInfo
            {
                Name = "Restore Sample Company",
                Description = "Restore the ZALNOLIX Manufacturing Sample Company database",
                TargetRootName = "INSTALL_ROOT",
                TargetRelativePath = "",
                TargetFileName = "RestoreSampleCo.exe",
                Arguments = "",
                WorkingRootName = "INSTALL_ROOT",
                WorkingRelativePath = "",
                IconRootName = "INSTALL_ROOT",
                IconRelativePath = "",
                IconFileName = "RestoreSampleCo.exe",
                RelativePath = "Utilities"
            }, true);            
            installBuilder.AddShortcutToRoot("STARTMENU_ROOT", new ShortcutInfo
            {
                Name = "Backup Manager",
                Description = "Backup ZALNOLIX Manufacturing databases",
                TargetRootName = "INSTALL_ROOT",
                TargetRelativePath = "",
                TargetFileName = "BackupManager.exe",
                Arguments = "",
                WorkingRootName = "INSTALL_ROOT",
                WorkingRelativePath = "",
                IconRootName = "INSTALL_ROOT",
                IconRelativePath = "",
                IconFileName = "BackupManager.exe",
                RelativePath = "Utilities"
            }, true);            
        }

        /// <summary>
        /// Normalises both paths before applying. For a standard install the typed path is replaced
        /// by the default, and both paths are trimmed and lose one trailing backslash.
        /// </summary>
        private void CleanInputs()
        {
            if (InstallType != InstallationType.Custom && Plan == InstallPlan.Install)
            {
                ZALNOLIXPath = DefaultZALNOLIXPath;
            }

            ZALNOLIXPath = ZALNOLIXPath.Trim();

            // The root check keeps a drive root intact. For example, "C:\Apps\X\" becomes
            // "C:\Apps\X", while "C:\" stays the same because it equals its own root. Only one
            // backslash is removed, so "C:\X\\" becomes "C:\X\".
            if (ZALNOLIXPath.EndsWith(@"\") && ZALNOLIXPath != Path.GetPathRoot(ZALNOLIXPath))
            {
                ZALNOLIXPath = ZALNOLIXPath.Substring(0, ZALNOLIXPath.Length - 1);
            }

            // Applied to every plan, including those that never show the Firebird page, in which
            // case the default path is what gets cleaned.
            FirebirdPath = FirebirdPath.Trim();

            if (FirebirdPath.EndsWith(@"\") && FirebirdPath != Path.GetPathRoot(FirebirdPath))
            {
                FirebirdPath = FirebirdPath.Substring(0, FirebirdPath.Length - 1);
            }
        }
    }
}
