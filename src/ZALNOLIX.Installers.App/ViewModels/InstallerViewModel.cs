using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Views;
using ICSharpCode.SharpZipLib.Zip;
using ZALNOLIX.Installers.Common.Models;
using ZALNOLIX.Installers.Engine;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.App.ViewModels
{
    /// <summary>
    /// The wizard's framework: unpacks the payload, walks the pages through the navigation service,
    /// builds the change list for the plan and runs the engine, then cleans up on shutdown. A
    /// product's wizard derives from it and fills in its pages, checks and configuration.
    /// </summary>
    public abstract class InstallerViewModel : ViewModelBase
    {
        private const string CLEANUP_EXE = "ZALNOLIX.Installers.Cleanup.exe";

        private readonly INavigationService _navigationService;
        private readonly CommandLineData _commandLineData;
        private readonly Assembly _payloadAssembly;
        private readonly string _payloadResourceName;
        private readonly string _tempPath;
        private Dictionary<string, PageInfo> _pageInfoDict;
        private InstallEngine _engine;
        private InstallPlan _plan;
        private bool _canceled;
        private bool _success;
        private bool _applying;
        private string _progressSection;
        private string _progressAction;
        private double _overallProgress;
        private double _sectionProgress;

        protected InstallerViewModel(INavigationService navigationService, CommandLineData commandLineData, string installerName, Assembly payloadAssembly, string payloadResourceName)
        {
            _navigationService = navigationService;
            _commandLineData = commandLineData;
            _payloadAssembly = payloadAssembly;
            _payloadResourceName = payloadResourceName;
            _tempPath = Path.Combine(Path.GetTempPath(), installerName, Guid.NewGuid().ToString());

            ForwardCmd = new RelayCommand(async () => await DoForwardCmd(), CanForwardCmd);
            CancelCmd = new RelayCommand(DoCancelCmd);
            // The Forward button asks CanForwardCmd again whenever ForwardCmd is raised.
            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(ForwardCmd))
                {
                    ForwardCmd.RaiseCanExecuteChanged();
                }
            };
        }

        #region Properties

        public InstallPlan Plan
        {
            get { return _plan; }
            set
            {
                if (_plan == value) return;
                _plan = value;
                RaisePropertyChanged(() => Plan);
                RaisePropertyChanged(() => ActionName);
            }
        }

        /// <summary>
        /// Where the payload is unpacked, new for each run.
        /// </summary>
        public string TempPath { get { return _tempPath; } }

        public InstallEngine Engine { get { return _engine; } }

        public bool UninstallArg { get { return _commandLineData.Uninstall; } }

        public string ActionName
        {
            get
            {
                switch (Plan)
                {
                    case InstallPlan.Install:
                        return "Installation";
                    case InstallPlan.Update:
                        return "Update";
                    default:
                        return "Uninstall";
                }
            }
        }

        /// <summary>
        /// Setting it shows that page and refreshes the heading and the Forward button.
        /// </summary>
        public string CurrentPage
        {
            get { return _navigationService.CurrentPageKey; }
            set
            {
                _navigationService.NavigateTo(value);
                RaisePropertyChanged(() => CurrentPage);
                RaisePropertyChanged(() => Title);
                RaisePropertyChanged(() => Description);
                RaisePropertyChanged(() => ForwardBtnText);
                RaisePropertyChanged(() => ForwardCmd);
            }
        }

        public string Title
        {
            get
            {
                var info = GetCurrentPageInfo();
                return info == null ? "" : info.TitleFunc != null ? info.TitleFunc() : info.Title;
            }
        }

        public string Description
        {
            get
            {
                var info = GetCurrentPageInfo();
                return info == null ? "" : info.DescriptionFunc != null ? info.DescriptionFunc() : info.Description;
            }
        }

        public string ForwardBtnText { get { return GetForwardBtnText(); } }

        public RelayCommand ForwardCmd { get; private set; }

        public RelayCommand CancelCmd { get; private set; }

        public bool Canceled
        {
            get { return _canceled; }
            set
            {
                if (_canceled == value) return;
                _canceled = value;
                RaisePropertyChanged(() => Canceled);
            }
        }

        /// <summary>
        /// True only when the engine ran every stage of the plan without reverting.
        /// </summary>
        public bool Success
        {
            get { return _success; }
            set
            {
                if (_success == value) return;
                _success = value;
                RaisePropertyChanged(() => Success);
            }
        }

        public bool ShuttingDown { get; private set; }

        public string ProgressSection
        {
            get { return _progressSection; }
            set
            {
                if (_progressSection == value) return;
                _progressSection = value;
                RaisePropertyChanged(() => ProgressSection);
            }
        }

        public string ProgressAction
        {
            get { return _progressAction; }
            set
            {
                if (_progressAction == value) return;
                _progressAction = value;
                RaisePropertyChanged(() => ProgressAction);
            }
        }

        /// <summary>
        /// Percent of the run's sections done.
        /// </summary>
        public double OverallProgress
        {
            get { return _overallProgress; }
            set
            {
                if (_overallProgress == value) return;
                _overallProgress = value;
                RaisePropertyChanged(() => OverallProgress);
            }
        }

        /// <summary>
        /// Percent of the current section's actions done.
        /// </summary>
        public double SectionProgress
        {
            get { return _sectionProgress; }
            set
            {
                if (_sectionProgress == value) return;
                _sectionProgress = value;
                RaisePropertyChanged(() => SectionProgress);
            }
        }

        #endregion

        #region Product members

        protected abstract void OnInitProps();
        protected abstract void OnInitCommands();
        protected abstract Dictionary<string, PageInfo> GetPageInfoDict();
        protected abstract void OnInitInstaller();
        protected abstract bool CanForwardCmd();
        public abstract Task DoForwardCmd();
        protected abstract string GetForwardBtnText();

        /// <summary>
        /// The installer's files, by name, in the wizard's own folder.
        /// </summary>
        protected abstract List<string> GetTempFileList();
        protected abstract InstallConfiguration GetInstallConfig();
        protected abstract Task<OperationResult> OnBeforeApplying();
        protected abstract void OnConfigureEngine();

        #endregion

        /// <summary>
        /// Unpacks the payload, then lets the product set its properties, commands and pages and
        /// choose the plan and first page. Any failure is shown and ends the wizard.
        /// </summary>
        public void InitPageInfoDict()
        {
            try
            {
                using (var payload = _payloadAssembly.GetManifestResourceStream(_payloadResourceName))
                {
                    new FastZip().ExtractZip(payload, TempPath, FastZip.Overwrite.Always, null, null, null, true, true);
                }
                OnInitProps();
                OnInitCommands();
                _pageInfoDict = GetPageInfoDict();
                OnInitInstaller();
            }
            catch (Exception ex)
            {
                ShowErrorAndShutdown(ex.Message);
            }
        }

        /// <summary>
        /// Hands the installer's files to the cleanup program, which deletes them once this process
        /// has ended, removes the unpacked payload and ends the application.
        /// </summary>
        public void Shutdown()
        {
            ShuttingDown = true;
            try
            {
                var installerDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                var listPath = Path.GetTempFileName();
                File.WriteAllLines(listPath, GetTempFileList().Select(file => Path.Combine(installerDir, file)).Concat(new[] { listPath }));
                Process.Start(Path.Combine(installerDir, CLEANUP_EXE), $"{Process.GetCurrentProcess().Id} \"{listPath}\"");
                if (Directory.Exists(TempPath))
                {
                    Directory.Delete(TempPath, true);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }

        public void ShowErrorAndShutdown(string message)
        {
            MessageBox.Show(message, "ZALNOLIX Manufacturing", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }

        /// <summary>
        /// {0} is the installed build, {1} the new one and {2} the oldest build an update accepts.
        /// </summary>
        protected string GetInstallerVersionError(string format, InstallInfo info)
        {
            return string.Format(format, info.InstalledVerShort, info.NewVerShort, info.MinUpdateVerShort);
        }

        /// <summary>
        /// Runs the plan: the product's checks, then the engine over the change list between the
        /// installed configuration and the new one. An update that does not compare, from a build
        /// that stored no configuration, compares the new configuration with itself.
        /// </summary>
        protected async Task ApplyPlan(string productCode, string productName, bool compareToPreviousConfig)
        {
            Success = false;
            _applying = true;
            try
            {
                _engine = new InstallEngine(productCode, productName, new Progress<ProgressData>(OnProgress), TempPath, _commandLineData.BootstrapperPath);
                var checks = await OnBeforeApplying();
                if (!checks.Success)
                {
                    MessageBox.Show(checks.Message, "ZALNOLIX Manufacturing", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                OnConfigureEngine();

                InstallConfiguration config;
                List<InstallChange> changeList;
                if (Plan == InstallPlan.Remove)
                {
                    config = _engine.GetCurrentInstallConfig();
                    changeList = new InstallChangeListBuilder(TempPath, config.RootPaths).BuildUninstall(config);
                }
                else
                {
                    config = GetInstallConfig();
                    var builder = new InstallChangeListBuilder(TempPath, config.RootPaths);
                    if (Plan == InstallPlan.Update && compareToPreviousConfig)
                    {
                        var installedConfig = _engine.GetCurrentInstallConfig();
                        config.OwnedDirectories.AddRange(installedConfig.OwnedDirectories.Except(config.OwnedDirectories));
                        config.OwnedRegistryKeys.AddRange(installedConfig.OwnedRegistryKeys.Where(key => !config.OwnedRegistryKeys.Any(owned => owned.BaseKey == key.BaseKey && owned.Key == key.Key)));
                        changeList = builder.BuildUpdate(installedConfig, config);
                    }
                    else if (Plan == InstallPlan.Update)
                    {
                        // The installed build stored no configuration: compared with itself, the
                        // new one keeps the files not to overwrite and replaces the others after
                        // their backup.
                        changeList = builder.BuildUpdate(config, config);
                    }
                    else
                    {
                        changeList = builder.BuildInstall(config);
                    }
                }

                // A disk shortfall ends the run before any stage, and a failure or cancel reverts,
                // so success needs the stages to reach backup removal without a revert.
                var stagesDone = false;
                var reverted = false;
                _engine.OnEngineStateChange += (sender, e) =>
                {
                    reverted |= e.State == InstallState.Reverting;
                    stagesDone |= e.State == InstallState.RemovingBackups;
                };
                await _engine.Go(Plan, changeList, config);
                Success = stagesDone && !reverted;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ZALNOLIX Manufacturing", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _applying = false;
            }
        }

        /// <summary>
        /// During a run Cancel asks the engine to stop and revert; elsewhere it ends the wizard.
        /// </summary>
        private void DoCancelCmd()
        {
            Canceled = true;
            if (_applying)
            {
                _engine.Cancel();
                return;
            }
            Shutdown();
        }

        private void OnProgress(ProgressData progress)
        {
            ProgressSection = progress.CurrentSection;
            ProgressAction = progress.CurrentAction;
            OverallProgress = progress.SectionCount == 0 ? 0 : 100.0 * progress.SectionsComplete / progress.SectionCount;
            SectionProgress = progress.SectionActionCount == 0 ? 0 : 100.0 * progress.SectionActionsComplete / progress.SectionActionCount;
        }

        private PageInfo GetCurrentPageInfo()
        {
            PageInfo info;
            return CurrentPage != null && _pageInfoDict != null && _pageInfoDict.TryGetValue(CurrentPage, out info) ? info : null;
        }
    }
}
