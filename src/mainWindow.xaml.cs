/*
 * Runs a wizard-style installer window that finds simulators, checks an activation code against a
 * web service, downloads a package list, and then installs, updates or uninstalls zip packages for
 * each simulator. Installed state is kept in installation.xml under the local application data
 * folder: LoadExistingPackages reads it into installations at startup, and UpdateInstallationFile
 * rewrites it after each change. After activation, Packages_DownloadStringCompleted fills
 * availablePackages, and ProcessPackageData either starts a self-update or builds requiredUpdates
 * and the selection page. The checkboxes keep selectedSims up to date, and UpdateInstallPage and
 * both background workers read it; the workers report progress through UpdateProgress and end by
 * switching to the completed or failed page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml;
using System.Globalization;
using System.Windows.Controls;

namespace MD11InstallManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : SharpWindow
    {
        /// <summary>
        /// Wizard pages. SetPage maps each value to one grid, so a new page needs both a member
        /// here and a case there.
        /// </summary>
        private enum Pages
        {
            Welcome = 0,
            SimulatorSelection = 1,
            Installing = 2,
            Registration = 3,
            Completed = 4,
            Failed = 5
        }

        /// <summary>
        /// Simulators found at construction, plus any with a recorded installation that detection
        /// missed (added in LoadExistingPackages). The directory of an entry can be changed with a
        /// right-click on its checkbox.
        /// </summary>
        private List<SimulatorDetection.Simulator> simulators;
        /// <summary>
        /// Simulator types whose checkboxes are ticked, with no duplicates. It drives the
        /// install/uninstall buttons and decides which simulators the workers process.
        /// </summary>
        private List<SimulatorDetection.SimulatorType> selectedSims = new List<SimulatorDetection.SimulatorType>();

        /// <summary>
        /// Filled from the installer element of the package list. ProcessPackageData compares it
        /// with the running assembly version to decide whether to self-update.
        /// </summary>
        private PackageVersion latestInstallerVersion = new PackageVersion("");
        private string latestInstallerUrl = "";

        /// <summary>
        /// Packages offered by the downloaded list. Only entries with a name and a version that
        /// parsed are kept.
        /// </summary>
        private List<InstallablePackage> availablePackages = new List<InstallablePackage>();
        /// <summary>
        /// Installations recorded on disk, one per simulator type. The workers change it in place
        /// and then persist it with UpdateInstallationFile.
        /// </summary>
        private List<Installation> installations = new List<Installation>();
        /// <summary>
        /// Per simulator type, the packages that still have to be downloaded: newer versions,
        /// packages not yet installed, or everything for a simulator with no installation yet.
        /// Built in ProcessPackageData.
        /// </summary>
        private List<Installation> requiredUpdates = new List<Installation>();

        private BackgroundWorker bkgWkrInstall = new BackgroundWorker();
        private BackgroundWorker bkgWkrUninstall = new BackgroundWorker();
        /// <summary>
        /// Grid currently on screen. While it is null, SetPage plays the intro animation rather
        /// than a switch.
        /// </summary>
        private Grid CurrentGrid = null;

        /// <summary>
        /// Set only by the activation response. UpdateInstallPage reads it to decide whether the
        /// install button may show.
        /// </summary>
        private bool validActivation = false;
        /// <summary>
        /// Random temp file name of the downloaded newer installer. ProcessPackageData sets it and
        /// Installer_DownloadFileCompleted reads it to launch that file.
        /// </summary>
        private string newInstallerName = "";

        public MainWindow()
        {
            InitializeComponent();

            //Check command line arguments for simulator directory override
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                // Only the lowercased copy is matched against the prefixes. The value is cut from
                // the original arg, so the path keeps its case and only surrounding quotes are
                // trimmed.
                string argLower = arg.ToLower(CultureInfo.InvariantCulture).Trim();
                char[] trimChars = new char[] { '\"', '\'' };

                // Prefix lengths give the substring offsets: "/msfs=" is 6 characters and each
                // "/p3dvN=" is 7. For example, /p3dv5="D:\Sim" becomes D:\Sim.
                if (argLower.StartsWith("/msfs="))
                    SimulatorDetection.overridePaths.Add(SimulatorDetection.SimulatorType.MSFS, arg.Substring(6).Trim(trimChars));
                else if (argLower.StartsWith("/p3dv4="))
                    SimulatorDetection.overridePaths.Add(SimulatorDetection.SimulatorType.P3Dv4, arg.Substring(7).Trim(trimChars));
                else if (argLower.StartsWith("/p3dv5="))
                    SimulatorDetection.overridePaths.Add(SimulatorDetection.SimulatorType.P3Dv5, arg.Substring(7).Trim(trimChars));
                else if (argLower.StartsWith("/p3dv6="))
                    SimulatorDetection.overridePaths.Add(SimulatorDetection.SimulatorType.P3Dv6, arg.Substring(7).Trim(trimChars));
            }

            // Detection runs after the overrides are registered, so any path given on the command
            // line is in place before the list is built.
            simulators = SimulatorDetection.PopulateSimList(false, false, false, false, false, true, true, true, true);

            // Both workers are wired once here. Their DoWork handlers run off the UI thread, and
            // the completed handlers switch the page afterwards.
            bkgWkrInstall.DoWork += BkgWkrInstall_DoWork;
            bkgWkrInstall.RunWorkerCompleted += BkgWkrInstall_RunWorkerCompleted;

            bkgWkrUninstall.DoWork += BkgWkrUninstall_DoWork;
            bkgWkrUninstall.RunWorkerCompleted += BkgWkrUninstall_RunWorkerCompleted;

            //Create ValleDex Design MD-11 folder, if not already
            try
            {
                // Creates the data folder and its Cache subfolder. installation.xml and the
                // per-package .cache file lists are written there later, and a write into a folder
                // that does not exist would fail.
                string ValleDex_MD11_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValleDex Design MD-11");
                if (!Directory.Exists(ValleDex_MD11_dir))
                    Directory.CreateDirectory(ValleDex_MD11_dir);

                ValleDex_MD11_dir = Path.Combine(ValleDex_MD11_dir, "Cache");
                if (!Directory.Exists(ValleDex_MD11_dir))
                    Directory.CreateDirectory(ValleDex_MD11_dir);
            }
            catch (Exception ex)
            {
                // A failure here is only logged. Later writes into these folders then fail inside
                // their own handlers.
                Log.Write("Error creating directory structure: " + ex.ToString());
            }
        }

        private void SharpWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Using a task delay is a workaround to fix the window "maximize" values being incorrect
            // when initially launching the window; in turn, this fixes the incorrect scaling/positioning of 
            // the window when launching in Maximized mode
            Task.Delay(1200).ContinueWith((t) =>
            {
                // The delay continuation runs on a thread-pool thread, so everything that touches
                // controls is marshalled back to the UI thread.
                Dispatcher.Invoke(() =>
                {
                    SetPage(Pages.Welcome);

                    // Check if we have command-line arguments to delete and update
                    string[] args = Environment.GetCommandLineArgs();
                    // Index 0 is the executable path, so scanning starts at 1.
                    for (int i = 1; i < args.Length; i++)
                    {
                        // Both switches are 8 characters long, so one Substring(8) takes the path
                        // for either. Command-line parsing has already removed the quotes the
                        // launching instance put around it.
                        bool updateCommand = args[i].ToLower(CultureInfo.InvariantCulture).StartsWith("/update=");
                        if (args[i].ToLower(CultureInfo.InvariantCulture).StartsWith("/delete=") || updateCommand)
                        {
                            // The self-update is a three-step hand-off. The old installer
                            // downloads a new copy to temp and starts it with /update=<old path>.
                            // The new copy deletes the old exe, copies itself over that path and
                            // starts it with /delete=<temp path>. That final copy then deletes the
                            // temp file and carries on normally.
                            string deleteFile = args[i].Substring(8);
                            if (File.Exists(deleteFile))
                            {
                                try
                                {
                                    // This can fail while the other instance still holds the file.
                                    // Closing here stops the hand-off so that two copies do not
                                    // run.
                                    File.Delete(deleteFile);
                                }
                                catch (Exception ex)
                                {
                                    Log.Write("Failed to delete " + (updateCommand ? "old" : "intermediate") + " installer: " + ex.ToString());
                                    MessageBox.Show("Failed to delete " + (updateCommand ? "old" : "intermediate") + " installer.", "Installer Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                                    Close();
                                    return;
                                }

                                if (updateCommand)
                                {
                                    try
                                    {
                                        // The executing assembly copies itself to the path it just
                                        // freed, so the updated installer ends up where the old
                                        // one was.
                                        File.Copy(Assembly.GetExecutingAssembly().Location, deleteFile);
                                        Process.Start(deleteFile, "/delete=\"" + Assembly.GetExecutingAssembly().Location + "\"");
                                        Close();
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Write("Failed to copy and start new installer: " + ex.ToString());
                                        MessageBox.Show("Failed to copy and start new installer.", "Installer Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                                        Close();
                                    }

                                    // After an /update step, this instance has either closed or
                                    // failed, so it must not go on to load packages.
                                    return;
                                }
                            }
                        }
                    }

                    //Load installed packages
                    LoadExistingPackages();
                });
            });
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SharpWindow_Closing(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// Delay and Duration go straight to the animation helpers. Every case has the same shape:
        /// a switch from CurrentGrid if a page is already shown, an intro otherwise, and then
        /// CurrentGrid is updated so the next call animates away from this page.
        /// </summary>
        private void SetPage(Pages page, double Delay = 0, double Duration = 0.5)
        {
            switch (page)
            {
                case Pages.Welcome:
                    if (CurrentGrid != null)
                        Animations.GridSwitch(RootGrid, CurrentGrid, WelcomeGrid, Duration, Delay);
                    else
                        Animations.GridIntro(RootGrid, WelcomeGrid, Duration, 10, Delay);

                    CurrentGrid = WelcomeGrid;
                    break;

                case Pages.Registration:
                    if (CurrentGrid != null)
                        Animations.GridSwitch(RootGrid, CurrentGrid, RegistrationGrid, Duration, Delay);
                    else
                        Animations.GridIntro(RootGrid, RegistrationGrid, Duration, 10, Delay);

                    CurrentGrid = RegistrationGrid;
                    break;

                case Pages.Installing:
                    if (CurrentGrid != null)
                        Animations.GridSwitch(RootGrid, CurrentGrid, InstallingGrid, Duration, Delay);
                    else
                        Animations.GridIntro(RootGrid, InstallingGrid, Duration, 10, Delay);

                    CurrentGrid = InstallingGrid;
                    break;

                case Pages.SimulatorSelection:
                    if (CurrentGrid != null)
                        Animations.GridSwitch(RootGrid, CurrentGrid, SelectionGrid, Duration, Delay);
                    else
                        Animations.GridIntro(RootGrid, SelectionGrid, Duration, 10, Delay);

                    CurrentGrid = SelectionGrid;
                    break;

                case Pages.Completed:
                    if (CurrentGrid != null)
                        Animations.GridSwitch(RootGrid, CurrentGrid, CompletedGrid, Duration, Delay);
                    else
                        Animations.GridIntro(RootGrid, CompletedGrid, Duration, 10, Delay);

                    CurrentGrid = CompletedGrid;
                    break;
                case Pages.Failed:
                    if (CurrentGrid != null)
                        Animations.GridSwitch(RootGrid, CurrentGrid, FailedGrid, Duration, Delay);
                    else
                        Animations.GridIntro(RootGrid, FailedGrid, Duration, 10, Delay);

                    CurrentGrid = FailedGrid;
                    break;
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the link target through the shell. Any failure is swallowed, so the window
                // stays usable even when no handler is registered.
                Process.Start(((Hyperlink)sender).NavigateUri.ToString());
            }
            catch
            {
            }
        }

        private void btn_exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void LoadExistingPackages()
        {
            try
            {
                // Missing file means a first run: nothing is loaded and every detected simulator
                // is later treated as a fresh install.
                string installationFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValleDex Design MD-11\\installation.xml");
                if (File.Exists(installationFile))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(File.ReadAllText(installationFile));

                    // Element and attribute names are lowercased before matching, so the casing
                    // UpdateInstallationFile writes (Installation, InstallDir, Platform, Package,
                    // Name, Version, ActivationCode) reads back, as does any other casing.
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        switch (node.Name?.ToLower(CultureInfo.InvariantCulture))
                        {
                            case "installation":
                                Installation install = new Installation();

                                foreach (XmlNode node2 in node.Attributes)
                                {
                                    switch (node2?.Name.ToLower(CultureInfo.InvariantCulture))
                                    {
                                        case "installdir":
                                            install.installPath = node2.Value;
                                            break;
                                        case "platform":
                                            {
                                                SimulatorDetection.SimulatorType tempValue = SimulatorDetection.SimulatorType.Unknown;
                                                // The platform is stored with the enum's ToString,
                                                // so it parses back here. If it does not parse,
                                                // platform stays Unknown and the whole installation
                                                // is dropped further down.
                                                if (Enum.TryParse(node2.Value, out tempValue))
                                                    install.platform = tempValue;
                                            }
                                            break;
                                    }
                                }

                                // Each child element is read as a package whose only platform is
                                // the installation's own. A version that fails to parse becomes
                                // null, and that package is then skipped.
                                foreach (XmlNode node2 in node.ChildNodes)
                                {
                                    InstallablePackage package = new InstallablePackage();
                                    package.platforms.Add(install.platform);

                                    foreach (XmlNode node3 in node2.Attributes)
                                    {
                                        switch (node3?.Name.ToLower(CultureInfo.InvariantCulture))
                                        {
                                            case "name":
                                                package.name = node3.Value;
                                                break;
                                            case "version":
                                                if (!package.version.Parse(node3.Value))
                                                    package.version = null;
                                                break;
                                        }
                                    }

                                    if (!string.IsNullOrWhiteSpace(package.name) && package.version != null)
                                        install.packages.Add(package);
                                }

                                // An installation needs both a known platform and at least one
                                // valid package to be kept. For example, an entry whose packages
                                // all have bad versions is ignored.
                                if (install.platform != SimulatorDetection.SimulatorType.Unknown && install.packages.Count > 0)
                                    installations.Add(install);
                                break;
                            case "activationcode":
                                // Pre-fills the activation box with the code saved at the last
                                // install, so the user can go straight on.
                                txb_activationCode.Password = node.InnerText;
                                break;
                        }
                    }

                    // Make sure all existing installs are in the available simulators list
                    foreach (Installation install in installations)
                    {
                        // A recorded installation whose simulator was not detected this time is
                        // added with its saved path. That keeps it visible for updating or
                        // uninstalling.
                        int index = simulators.FindIndex(x => x.Type == install.platform);
                        if (index == -1)
                        {
                            SimulatorDetection.Simulator newSim = new SimulatorDetection.Simulator();
                            newSim.Type = install.platform;
                            newSim.Directory = install.installPath;
                            simulators.Add(newSim);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse error can leave installations partly filled with the entries read before
                // the failure.
                Log.Write("Unable to parse installed package list: " + ex.ToString());
                MessageBox.Show("Unable to parse installed package list.", "Package List Parse Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Packages_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // Success and failure both go on to ProcessPackageData below. After a failed download,
            // availablePackages is simply empty or partial.
            if (e.Error == null && e.Result != "")
            {
                try
                {
                    XmlDocument packageData = new XmlDocument();
                    packageData.LoadXml(e.Result);

                    foreach (XmlNode node in packageData.DocumentElement.ChildNodes)
                    {
                        switch (node.Name?.ToLower(CultureInfo.InvariantCulture))
                        {
                            // A package element carries name, version, url and platforms
                            // attributes. Attribute names are matched case-insensitively.
                            case "package":
                                InstallablePackage package = new InstallablePackage();
                                foreach (XmlNode node2 in node.Attributes)
                                {
                                    switch (node2?.Name.ToLower(CultureInfo.InvariantCulture))
                                    {
                                        case "name":
                                            package.name = node2.Value;
                                            break;
                                        case "version":
                                            if (!package.version.Parse(node2.Value))
                                                package.version = null;
                                            break;
                                        case "url":
                                            package.url = node2.Value;
                                            break;
                                        case "platforms":
                                            {
                                                // "*" leaves the package's existing platform list
                                                // alone. Otherwise the list is replaced with the
                                                // comma-separated enum names that parse; names that
                                                // do not parse are dropped.
                                                if (node2.Value != "*")
                                                {
                                                    package.platforms = new List<SimulatorDetection.SimulatorType>();
                                                    foreach (string temp in node2.Value.Split(','))
                                                    {
                                                        SimulatorDetection.SimulatorType tempValue = SimulatorDetection.SimulatorType.Unknown;
                                                        if (Enum.TryParse(temp, out tempValue))
                                                            package.platforms.Add(tempValue);
                                                    }
                                                }
                                            }
                                            break;
                                    }
                                }

                                package.url = package.url.Replace("{package}", package.name);
                                package.url = package.url.Replace("{version}", package.version?.ToString());

                                // The URL is a template. For example, a url of .../{package}.zip
                                // with name Base becomes .../Base.zip, and {version} is replaced
                                // with the version's string form. A null version leaves an empty
                                // replacement, but such a package is discarded right after.
                                if (!string.IsNullOrWhiteSpace(package.name) && package.version != null)
                                    availablePackages.Add(package);
                                break;
                            case "installer":
                                foreach (XmlNode node2 in node.Attributes)
                                {
                                    switch (node2?.Name.ToLower(CultureInfo.InvariantCulture))
                                    {
                                        case "version":
                                            // The installer element is read once per occurrence.
                                            // If it appears more than once, the last version and
                                            // url win.
                                            latestInstallerVersion = new PackageVersion(node2.Value);
                                            break;
                                        case "url":
                                            latestInstallerUrl = node2.Value;
                                            break;
                                    }
                                }
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("Unable to parse package list: " + ex.ToString());
                    MessageBox.Show("Unable to parse package list.", "Package List Download Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                Log.Write("Unable to parse package list: " + e.Error?.ToString());
                MessageBox.Show("Unable to download package list. Please check your internet connection and try again.", "Package List Download Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // A false result means a self-update download started instead, so the page stays where
            // it is.
            if (ProcessPackageData())
            {
                btn_next.IsEnabled = true;
                SetPage(Pages.SimulatorSelection);
            }
        }

        /// <summary>
        /// Returns false after starting a self-update, so the caller does not show the selection
        /// page. Otherwise it fills requiredUpdates in three passes and sets up the selection page
        /// rows, then returns true.
        /// </summary>
        private bool ProcessPackageData()
        {
            string currentInstallerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Only runs when an installer url was supplied and the listed version is newer than
            // this assembly's version.
            if (!string.IsNullOrWhiteSpace(latestInstallerUrl) && latestInstallerVersion.IsNewerThan(new PackageVersion(currentInstallerVersion)))
            {
                // Self updating code
                MessageBox.Show("A newer version of the installer is available. Please wait while the update is applied.", "Installer Update Available", MessageBoxButton.OK, MessageBoxImage.Information);

                // Disabling begin stops the user from starting the wizard again while the new
                // installer downloads.
                btn_begin.IsEnabled = false;
                newInstallerName = "ValleDex_Design_MD-11_InstallManager." + Path.GetRandomFileName() + ".exe";
                // Begin by downloading the new installer
                WebClient client = new WebClient();
                client.DownloadFileCompleted += Installer_DownloadFileCompleted;
                client.DownloadFileAsync(new Uri(latestInstallerUrl), Path.Combine(Path.GetTempPath(), newInstallerName));
                // The download completes asynchronously in Installer_DownloadFileCompleted, which
                // closes this window once the new installer starts.
                return false;
            }
            // For each installation, make sure we have all required updates and packages
            foreach (Installation install in installations)
            {
                // Pass one adds newer versions of packages that are already installed. For
                // example, if Base 1.0 is installed for a platform and Base 1.1 is listed for it,
                // Base 1.1 is added to that platform's entry, which is created with the existing
                // install path on first use.
                foreach (InstallablePackage installed in install.packages)
                {
                    foreach (InstallablePackage package in availablePackages)
                    {
                        if (package.platforms.Contains(install.platform) && package.name == installed.name && package.version.IsNewerThan(installed.version))
                        {
                            int index = requiredUpdates.FindIndex(x => x.platform == install.platform);
                            if (index == -1)
                            {
                                requiredUpdates.Add(new Installation { platform = install.platform, installPath = install.installPath });
                                index = requiredUpdates.Count - 1;
                            }
                            requiredUpdates[index].packages.Add(package);
                        }
                    }
                }
            }

            // Ensure that newly available packages are also included in required updates for existing installations
            foreach (InstallablePackage package in availablePackages)
            {
                // Pass two adds listed packages whose name is not yet installed on a platform the
                // package supports. This pass and the first never add the same package for the
                // same platform, because one looks only at installed names and the other only at
                // names that are not installed.
                foreach (Installation install in installations)
                {
                    if (package.platforms.Contains(install.platform))
                    {
                        bool installed = false;
                        foreach (InstallablePackage install2 in install.packages)
                        {
                            if (install2.name == package.name)
                            {
                                installed = true;
                                break;
                            }
                        }

                        if (!installed)
                        {
                            int index = requiredUpdates.FindIndex(x => x.platform == install.platform);
                            if (index == -1)
                            {
                                requiredUpdates.Add(new Installation { platform = install.platform, installPath = install.installPath });
                                index = requiredUpdates.Count - 1;
                            }
                            requiredUpdates[index].packages.Add(package);
                        }
                    }
                }
            }

            // Ensure newly added sims are in required updates
            foreach (SimulatorDetection.Simulator sim in simulators)
            {
                // Pass three gives every simulator with no recorded installation an entry holding
                // all packages for its type. No installPath is set here; the install worker fills
                // it in before use.
                int index = installations.FindIndex(x => x.platform == sim.Type);
                if (index == -1 && index == -1)
                {
                    requiredUpdates.Add(new Installation { platform = sim.Type });
                    foreach (InstallablePackage package in availablePackages)
                    {
                        if (package.platforms.Contains(sim.Type))
                            requiredUpdates[requiredUpdates.Count - 1].packages.Add(package);
                    }
                }
            }

            // Populate UI depending on know sims
            List<SimUIData> uiData = new List<SimUIData>()
            {
                new SimUIData { simType = SimulatorDetection.SimulatorType.MSFS, checkBox = cbx_MSFS, stackPanel = stk_MSFS, installedVer = txt_installedMSFS, latestVer = txt_latestMSFS },
                new SimUIData { simType = SimulatorDetection.SimulatorType.P3Dv4, checkBox = cbx_P3Dv4, stackPanel = stk_P3Dv4, installedVer = txt_installedP3Dv4, latestVer = txt_latestP3Dv4 },
                new SimUIData { simType = SimulatorDetection.SimulatorType.P3Dv5, checkBox = cbx_P3Dv5, stackPanel = stk_P3Dv5, installedVer = txt_installedP3Dv5, latestVer = txt_latestP3Dv5 },
                new SimUIData { simType = SimulatorDetection.SimulatorType.P3Dv6, checkBox = cbx_P3Dv6, stackPanel = stk_P3Dv6, installedVer = txt_installedP3Dv6, latestVer = txt_latestP3Dv6 }
            };

            foreach (SimUIData data in uiData)
            {
                // Simulators that were not found have their row collapsed. Found ones show their
                // directory as the checkbox tooltip and start ticked when already installed.
                int simIndex = simulators.FindIndex(x => x.Type == data.simType);
                if (simIndex != -1)
                {
                    data.stackPanel.Visibility = Visibility.Visible;
                    bool isInstalled = false;
                    foreach (Installation insta in installations)
                    {
                        if (insta.platform == data.simType)
                            isInstalled = true;
                    }
                    data.checkBox.IsChecked = isInstalled;
                    data.checkBox.ToolTip = simulators[simIndex].Directory;

                    // The oldest installed package version stands for what is installed, and the
                    // newest listed version for the platform stands for what is available.
                    PackageVersion lowestVersion = null;
                    foreach (Installation install in installations)
                    {
                        if (install.platform == data.simType)
                        {
                            foreach (InstallablePackage package in install.packages)
                            {
                                if (lowestVersion == null || lowestVersion.IsNewerThan(package.version))
                                    lowestVersion = package.version;
                            }
                            break;
                        }
                    }

                    PackageVersion highestVersion = null;
                    foreach (InstallablePackage package in availablePackages)
                    {
                        if (package.platforms.Contains(data.simType))
                        {
                            if (highestVersion == null || package.version.IsNewerThan(highestVersion))
                                highestVersion = package.version;
                        }
                    }

                    if (lowestVersion != null)
                        data.installedVer.Text = lowestVersion.ToString() + " Installed";
                    else
                        data.installedVer.Text = "Not Installed";

                    if (highestVersion != null)
                    {
                        // Example: installed lowest 1.0 and available 1.1 gives "1.1 available".
                        // If both are 1.1, the row reads "Up to Date" unless pass two queued
                        // packages that are not installed yet, in which case it reads "New Files
                        // Available".
                        if (lowestVersion == null || highestVersion.IsNewerThan(lowestVersion))
                            data.latestVer.Text = highestVersion.ToString() + " available";
                        else
                        {
                            if (requiredUpdates.FindIndex(x => x.platform == data.simType) == -1)
                                data.latestVer.Text = "Up to Date";
                            else
                                data.latestVer.Text = "New Files Available";
                        }
                    }
                    else
                        data.latestVer.Text = "";
                }
                else
                {
                    // Collapse the item so it doesn't take up space
                    data.stackPanel.Visibility = Visibility.Collapsed;
                }
            }

            // With no simulators at all, the list is hidden and the no-simulators panel is shown.
            if (simulators.Count > 0)
            {
                stk_sims.Visibility = Visibility.Visible;
                stk_no_sims.Visibility = Visibility.Collapsed;
            }
            else
            {
                stk_sims.Visibility = Visibility.Collapsed;
                stk_no_sims.Visibility = Visibility.Visible;
            }

            // Runs after requiredUpdates is built, so the button captions reflect the new data.
            UpdateInstallPage();

            return true;
        }

        /// <summary>
        /// Runs when the new installer download from ProcessPackageData finishes. Success launches
        /// it and closes this window; failure re-enables begin so the user can carry on with the
        /// current installer.
        /// </summary>
        private void Installer_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                try
                {
                    // Step 2 is to start the new installer, passing the path of the current executable as the /update= argument.
                    // The new installer will pict up this value and work with the existing instance of the installer to update it
                    // wtih the existing update process to keep the installer as the latest version.
                    Process.Start(Path.Combine(Path.GetTempPath(), newInstallerName), "/update=\"" + Assembly.GetExecutingAssembly().Location + "\"");
                    // Closing frees this executable so the new instance can delete it and copy
                    // itself to the same path.
                    Close();
                }
                catch (Exception ex)
                {
                    Log.Write("Failed to start new installer: " + ex.ToString());
                    MessageBox.Show("Failed to start new installer.", "Installer Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    btn_begin.IsEnabled = true;
                }
            }
            else
            {
                btn_begin.IsEnabled = true;
                Log.Write("Unable to update installer: " + e.Error?.ToString());
                MessageBox.Show("Unable to update installer.\r\n" + e.Error.ToString(), "Package List Download Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btn_begin_Click(object sender, RoutedEventArgs e)
        {
            SetPage(Pages.Registration);
        }

        /// <summary>
        /// Next stays disabled until the activation response is handled, so a second request cannot
        /// start meanwhile. The code is trimmed before it is appended to the query string.
        /// </summary>
        private void btn_next_Click(object sender, RoutedEventArgs e)
        {
            btn_next.IsEnabled = false;
            WebClient downloader = new WebClient();
            downloader.DownloadStringCompleted += Activation_DownloadStringCompleted;
            downloader.DownloadStringAsync(new Uri("https://md11.installer.example/license.php?verify=true&types=true&channels=true&activationCode=" + txb_activationCode.Password.Trim()));
        }

        private void Activation_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            bool isActivationValid = false;
            string activationPackage = "";

            if (e.Error == null && e.Result != "")
            {
                try
                {
                    // The response is lowercased and trimmed. It counts as valid when it starts
                    // with "0x" and any of the characters at index 2 to 5 is '1'. The second
                    // comma-separated field, if present, names the package list to use; for
                    // example "0x0100,beta" passes on index 3 and selects packages.beta.xml.
                    string result = e.Result.ToLower(CultureInfo.InvariantCulture).Trim();
                    if (result.Length >= 5 && result[0] == '0' && result[1] == 'x')
                    {
                        if (result[2] == '1' || result[3] == '1' || result[4] == '1' || result[5] == '1')
                        {
                            isActivationValid = true;
                            string[] parts = result.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2)
                                activationPackage = parts[1];
                        }
                    }

                    if (!isActivationValid)
                        MessageBox.Show("The activation code you entered is not valid.", "Activation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch (Exception ex)
                {
                    Log.Write("Error during activation code verification: " + ex.ToString());
                    MessageBox.Show("Error during activation code verification.", "Activation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                Log.Write("Unable to verify activation code: " + e.Error?.ToString());
                MessageBox.Show("Unable to verify activation code. Please check your internet connection and try again.", "Activation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Without a valid code, only the boxes that are already ticked (installed simulators)
            // stay usable. This leaves uninstall possible but not a new install. Next is
            // re-enabled so the user can try another code.
            if (!isActivationValid)
            {
                if (cbx_MSFS.IsChecked == false)
                    cbx_MSFS.IsEnabled = false;
                if (cbx_P3Dv4.IsChecked == false)
                    cbx_P3Dv4.IsEnabled = false;
                if (cbx_P3Dv5.IsChecked == false)
                    cbx_P3Dv5.IsEnabled = false;
                if (cbx_P3Dv6.IsChecked == false)
                    cbx_P3Dv6.IsEnabled = false;

                btn_next.IsEnabled = true;
            }
            else
            {
                cbx_MSFS.IsEnabled = true;
                cbx_P3Dv4.IsEnabled = true;
                cbx_P3Dv5.IsEnabled = true;
                cbx_P3Dv6.IsEnabled = true;
            }

            validActivation = isActivationValid;
            // validActivation must be set before this call, because the install button's
            // visibility depends on it.
            UpdateInstallPage();

            if (isActivationValid)
            {
                WebClient downloader = new WebClient();
                downloader.DownloadStringCompleted += Packages_DownloadStringCompleted;
                // With no package field, the default packages.xml is requested. Processing
                // continues in Packages_DownloadStringCompleted.
                downloader.DownloadStringAsync(new Uri("https://md11.installer.example/packages" + (!string.IsNullOrWhiteSpace(activationPackage) ? ("." + activationPackage) : "") + ".xml"));

                Log.Write("Using package \"" + activationPackage + "\"");
            }
            else
            {
                // Only offered when something is installed. It builds the selection page from
                // whatever package data is loaded; on a first attempt that is none, so the
                // self-update branch is skipped because no installer url is set.
                if (installations.Count > 0)
                {
                    if (MessageBox.Show("Without a valid activation, you cannot install or update the aircraft, but you can uninstall it. Would you like to access the uninstallation page?",
                    "Uninstallation Access", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        //Load package data for uninstall
                        ProcessPackageData();
                        SetPage(Pages.SimulatorSelection);
                    }
                }
            }
        }

        /// <summary>
        /// The simulator type comes from the checkbox Content with "cbx_" removed, so Content must
        /// be an enum member name, matched case-sensitively. Content that does not parse is
        /// ignored.
        /// </summary>
        private void simCbx_CheckChanbged(object sender, RoutedEventArgs e)
        {
            CheckBox cbx = (CheckBox)sender;
            string str = cbx.Content.ToString().Replace("cbx_", "");
            SimulatorDetection.SimulatorType type = SimulatorDetection.SimulatorType.Unknown;
            if (Enum.TryParse(str, out type))
            {
                if (cbx.IsChecked.GetValueOrDefault())
                {
                    if (!selectedSims.Contains(type))
                        selectedSims.Add(type);
                }
                else
                {
                    if (selectedSims.Contains(type))
                        selectedSims.Remove(type);
                }

                UpdateInstallPage();
            }
        }

        private void simCbx_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the right-click from reaching the checkbox.
            e.Handled = true;
            CheckBox cbx = (CheckBox)sender;
            string str = cbx.Content.ToString().Replace("cbx_", "");
            SimulatorDetection.SimulatorType type = SimulatorDetection.SimulatorType.Unknown;
            if (Enum.TryParse(str, out type))
            {
                // The directory can only change before a simulator has an installation, because
                // uninstalling relies on the recorded install path and the cache lists relative to
                // it.
                if (installations.Find(x => x.platform == type) == null)
                {
                    int index = simulators.FindIndex(x => x.Type == type);
                    if (index != -1)
                    {
                        System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                        dialog.SelectedPath = simulators[index].Directory;
                        dialog.Description = "Select the " + type.ToString() + " directory to install the product to.";
                        // The dialog result is not checked. On cancel, SelectedPath keeps its
                        // starting value, so the same directory is simply assigned again.
                        dialog.ShowDialog();
                        if (dialog.SelectedPath != null && Directory.Exists(dialog.SelectedPath))
                        {
                            simulators[index].Directory = dialog.SelectedPath;
                            cbx.ToolTip = dialog.SelectedPath;
                        }
                    }
                }
                else
                {
                    MessageBox.Show("You cannot change the simulator directory after the product is installed.",
                        "Installation Directory Change Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Sets the install button caption and visibility, and the uninstall button visibility,
        /// from the selected simulators. For example, one installed simulator with updates plus one
        /// new simulator gives "INSTALL AND UPDATE"; a single installed simulator with nothing
        /// queued hides install and shows only uninstall.
        /// </summary>
        private void UpdateInstallPage()
        {
            if (selectedSims.Count > 0)
            {
                bool needsUpdate = false;
                bool needsInstall = false;
                bool hasInstallDownload = false;
                bool hasUninstallDownload = false;

                foreach (SimulatorDetection.SimulatorType sim in selectedSims)
                {
                    bool hasInstall = (installations.Find(x => x.platform == sim) != null);
                    bool hasUpdates = (requiredUpdates.Find(x => x.platform == sim) != null);

                    if (!hasInstall)
                        needsInstall = true;

                    if (hasUpdates && hasInstall)
                        needsUpdate = true;

                    // Uses the running flags, so once any earlier simulator needed work, this
                    // stays true for the rest of the loop.
                    if (needsInstall || needsUpdate)
                        hasInstallDownload = true;

                    if (hasInstall)
                        hasUninstallDownload = true;
                }

                if (needsUpdate && needsInstall)
                    btn_install.Content = "INSTALL AND UPDATE";
                else if (needsUpdate)
                    btn_install.Content = "UPDATE";
                else if (needsInstall)
                    btn_install.Content = "INSTALL";

                // Install also needs a valid activation, while uninstall only needs at least one
                // installed simulator among those selected.
                if (hasInstallDownload && validActivation)
                    btn_install.Visibility = Visibility.Visible;
                else
                    btn_install.Visibility = Visibility.Collapsed;

                if (hasUninstallDownload)
                    btn_uninstall.Visibility = Visibility.Visible;
                else
                    btn_uninstall.Visibility = Visibility.Collapsed;
            }
            else
            {
                btn_install.Visibility = Visibility.Collapsed;
                btn_uninstall.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Called from the worker threads; the Invoke runs the control updates on the UI thread and
        /// waits for them. A negative percent switches the bar to indeterminate, and an empty text
        /// keeps the current status line.
        /// </summary>
        private void UpdateProgress(int percent, string text = "")
        {
            Dispatcher.Invoke(() =>
            {
                if (text != "")
                    txt_status.Text = text;

                if (percent >= 0)
                {
                    pgb_status.Value = (percent);
                    pgb_status.IsIndeterminate = false;
                }
                else
                    pgb_status.IsIndeterminate = true;
            });
        }

        /// <summary>
        /// Rebuilds installation.xml from scratch out of the in-memory installations and the given
        /// activation code, replacing the previous file. LoadExistingPackages reads back the same
        /// element and attribute names. Any exception goes to the calling worker's catch.
        /// </summary>
        private void UpdateInstallationFile(string activationCode)
        {
            //Update installation file
            string installationFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValleDex Design MD-11\\installation.xml");

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Installations");
            XmlElement node = doc.CreateElement("ActivationCode");
            node.InnerText = activationCode;
            root.AppendChild(node);
            foreach (Installation install in installations)
            {
                XmlElement node2 = doc.CreateElement("Installation");
                node2.SetAttribute("InstallDir", install.installPath);
                node2.SetAttribute("Platform", install.platform.ToString());
                foreach (InstallablePackage package in install.packages)
                {
                    XmlElement node3 = doc.CreateElement("Package");
                    node3.SetAttribute("Name", package.name);
                    node3.SetAttribute("Version", package.version.ToString());
                    node2.AppendChild(node3);
                }
                root.AppendChild(node2);
            }
            doc.AppendChild(root);
            doc.Save(installationFile);
        }

        /// <summary>
        /// The cache file lists the zip entry paths that were extracted, relative to basePath.
        /// Reading it backwards removes files before the directories that hold them, so a directory
        /// entry is reached once its contents are gone. Only empty directories are deleted, which
        /// keeps any directory the user has added files to.
        /// </summary>
        private void RemovePackageFiles(string cacheFile, string basePath)
        {
            try
            {
                if (File.Exists(cacheFile))
                {
                    string[] files = File.ReadAllLines(cacheFile).Reverse().ToArray();

                    foreach (string file in files)
                    {
                        string filePath = Path.Combine(basePath, file);
                        if (Directory.Exists(filePath))
                        {
                            string[] files2 = Directory.GetFiles(filePath);
                            string[] dirs2 = Directory.GetDirectories(filePath);
                            // A directory that still has files, such as one holding content from
                            // another package or added by the user, is left in place.
                            if (files2.Length == 0 && dirs2.Length == 0)
                            {
                                try
                                {
                                    Directory.Delete(filePath);
                                }
                                catch (Exception ex)
                                {
                                    Log.Write("Error deleting package directory: " + ex.ToString());
                                }
                            }
                        }
                        else if (File.Exists(filePath))
                        {
                            try
                            {
                                File.Delete(filePath);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Error deleting package file: " + ex.ToString());
                            }
                        }
                    }

                    // The list is deleted even if some entries could not be removed. Those
                    // leftovers are no longer tracked.
                    File.Delete(cacheFile);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Error during removal of package: " + ex.ToString());
            }
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            SetPage(Pages.Installing);
            // The activation code is passed as the worker argument. It is written to
            // installation.xml and to each simulator's installation.ini.
            bkgWkrInstall.RunWorkerAsync(txb_activationCode.Password);
        }

        /// <summary>
        /// Steps for each selected simulator: choose the install path, download every queued
        /// package to temp, remove that package's previous files, extract the new ones, and record
        /// the result in installations and on disk. e.Result reports overall success, and temp
        /// files are cleaned up on both success and failure.
        /// </summary>
        private void BkgWkrInstall_DoWork(object sender, DoWorkEventArgs e)
        {
            Log.Write("Starting install/update");
            e.Result = true;

            //Store temp files for deletion
            List<string> tempFiles = new List<string>();

            try
            {
                double totalTasks = 0;
                double tasksComplete = 0;

                UpdateProgress(-1, "Preparing to install");

                //Store the installations that we will be modifying
                List<Installation> modifyInstalls = new List<Installation>();

                // Determine install paths and calculate total tasks required
                foreach (SimulatorDetection.SimulatorType sim in selectedSims)
                {
                    //Determine path to install to
                    string installPath = installations.Find(x => x.platform == sim)?.installPath;
                    if (installPath == null)
                        installPath = simulators.Find(x => x.Type == sim)?.Directory;

                    if (string.IsNullOrWhiteSpace(installPath))
                        throw new Exception("Unable to determine install path for " + sim.ToString());

                    // Only requiredUpdates entries for selected simulators are processed. Their
                    // installPath is filled here, which is needed for entries added by pass three
                    // of ProcessPackageData.
                    foreach (Installation install in requiredUpdates)
                    {
                        if (install.platform == sim)
                        {
                            install.installPath = installPath;
                            modifyInstalls.Add(install);

                            foreach (InstallablePackage package in install.packages)
                            {
                                totalTasks += 1;
                            }
                        }
                    }
                }

                //Remove any existing temp files
                for (int i = 0; i < modifyInstalls.Count; i++)
                    foreach (InstallablePackage package in modifyInstalls[i].packages)
                    {
                        try
                        {
                            // A leftover zip with the same name would be taken as already
                            // downloaded further down, so stale ones are removed first to force a
                            // fresh download.
                            string tempFile = Path.Combine(Path.GetTempPath(), "ValleDex_Design_MD11." + package.name + "." + package.version?.ToString() + ".zip");
                            if (File.Exists(tempFile))
                                File.Delete(tempFile);
                        }
                        catch
                        {
                        }
                    }

                //We'll have each package doing two parts, a download task and an install task
                //We want the install task to be inverse to the download, so do the maths
                totalTasks *= 2;

                // Each package counts twice, once for the download and once for the install.
                // Example: 3 queued packages give totalTasks 6, so each finished step adds about
                // 16.7%.
                Thread.Sleep(1000);

                int progress = (int)((tasksComplete / totalTasks) * 100);

                for (int simPos = 0; simPos < modifyInstalls.Count; simPos++)
                {
                    UpdateProgress(progress, "Installing to " + modifyInstalls[simPos].platform.ToString());
                    Thread.Sleep(1000);

                    foreach (InstallablePackage package in modifyInstalls[simPos].packages)
                    {
                        UpdateProgress(progress, "Downloading " + package.name);
                        Thread.Sleep(1000);

                        bool done = false;
                        bool success = false;
                        WebClient client = new WebClient();
                        client.DownloadProgressChanged += (object senderP, DownloadProgressChangedEventArgs eP) =>
                        {
                            // Mid-download progress is the finished fraction plus this download's
                            // share of one task. Example: tasksComplete 2 of totalTasks 6 at 50%
                            // gives (2/6 + 0.5/6) × 100 ≈ 42.
                            progress = (int)Math.Round(((tasksComplete / totalTasks) + ((eP.ProgressPercentage / 100.0) / totalTasks)) * 100.0);
                            int progressInMB = (int)Math.Round(eP.BytesReceived / (1024.0 * 1024.0));
                            int totalInMB = (int)Math.Round(eP.TotalBytesToReceive / (1024.0 * 1024.0));
                            UpdateProgress(progress, "Downloading " + package.name + ", " + progressInMB.ToString() + "/" + totalInMB.ToString() + "MB");
                        };
                        // The completion handler is the only place that sets done on a real
                        // download. The loop below polls that flag, so this worker thread blocks
                        // until the file arrives or fails.
                        client.DownloadFileCompleted += (object senderP, AsyncCompletedEventArgs eP) =>
                        {
                            done = true;
                            if (eP.Error == null)
                                success = true;
                            else
                                Log.Write("Error during download of " + package.name + ": " + eP.Error.ToString());

                            tasksComplete += 1;
                            progress = (int)((tasksComplete / totalTasks) * 100);
                            UpdateProgress(progress);
                        };

                        string downloadFile = Path.Combine(Path.GetTempPath(), "ValleDex_Design_MD11." + package.name + "." + package.version?.ToString() + ".zip");
                        // A zip already in temp at this point was downloaded earlier in this run,
                        // for example the same package queued for a second simulator. It is reused
                        // without downloading again.
                        if (!File.Exists(downloadFile))
                        {
                            client.DownloadFileAsync(new Uri(package.url), downloadFile);
                            tempFiles.Add(downloadFile);
                        }
                        else
                        {
                            done = true;
                            success = true;
                        }

                        while (!done)
                            Thread.Sleep(10);

                        if (success)
                        {
                            progress = (int)(((tasksComplete / totalTasks) + (0.33 / totalTasks)) * 100);
                            // Each package keeps its own file list per platform, so removing the
                            // old version touches only the files that package extracted for that
                            // simulator.
                            string cacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValleDex Design MD-11\\Cache\\" + package.name + "." + modifyInstalls[simPos].platform + ".cache");
                            RemovePackageFiles(cacheFile, modifyInstalls[simPos].installPath);

                            progress = (int)(((tasksComplete / totalTasks) + (0.66 / totalTasks)) * 100);
                            UpdateProgress(progress, "Installing " + package.name);
                            Thread.Sleep(1000);
                            using (FileStream file = new FileStream(downloadFile, FileMode.Open))
                            {
                                ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Read);
                                // Overwrites existing files. Files from the previous version were
                                // already removed using the old cache list, so files dropped from
                                // the new version do not linger.
                                zip.ExtractToDirectory(modifyInstalls[simPos].installPath, true);

                                List<string> installedFiles = new List<string>();
                                // The new list is written while the archive is open. It becomes
                                // the input for RemovePackageFiles on the next update or
                                // uninstall.
                                foreach (ZipArchiveEntry entry in zip.Entries)
                                {
                                    installedFiles.Add(entry.FullName);
                                }
                                File.WriteAllLines(cacheFile, installedFiles);

                                // Special handling for fonts files
                                if (package.name == "Fonts_P3D")
                                {
                                    string fontsDirectory = Path.Combine(modifyInstalls[simPos].installPath, "SimObjects\\Airplanes\\ValleDex_Design_MD-11\\Fonts");
                                    Process.Start(new ProcessStartInfo { FileName = Path.Combine(fontsDirectory, "FontReg.exe"), WorkingDirectory = fontsDirectory, Arguments = "/copy" }).WaitForExit();
                                }
                                else if (package.name == "Dependencies_P3D")
                                {
                                    string depsDirectory = Path.Combine(modifyInstalls[simPos].installPath, "SimObjects\\Airplanes\\ValleDex_Design_MD-11\\Dependencies");

                                    List<string[]> deps = new List<string[]>();
                                    deps.Add(new string[] { "VC_redist.x64.exe", "/install /passive /norestart" });
                                    deps.Add(new string[] { "RealLightInstaller.exe", "/passive" });
                                    deps.Add(new string[] { "TrueGlassInstaller.exe", "/passive" });

                                    foreach (string[] pair in deps)
                                        Process.Start(new ProcessStartInfo { FileName = Path.Combine(depsDirectory, pair[0]), WorkingDirectory = depsDirectory, Arguments = pair[1] }).WaitForExit();
                                }
                            }
                            tasksComplete += 1;
                            progress = (int)((tasksComplete / totalTasks) * 100);
                            UpdateProgress(progress);
                        }
                        else
                            throw new Exception("Failed downloading \"" + package.name + "\" package");

                        if (success)
                        {
                            bool installFound = false;

                            // A package of the same name replaces the recorded one; otherwise it
                            // is appended. A platform with no installation gets a new one
                            // containing only this package.
                            for (int i = 0; i < installations.Count; i++)
                            {
                                if (modifyInstalls[simPos].platform == installations[i].platform)
                                {
                                    //Update to newly installed package
                                    bool packageFound = false;
                                    for (int j = 0; j < installations[i].packages.Count; j++)
                                    {
                                        if (installations[i].packages[j].name == package.name)
                                        {
                                            installations[i].packages[j] = package;
                                            packageFound = true;
                                            break;
                                        }
                                    }

                                    if (!packageFound)
                                        installations[i].packages.Add(package);

                                    installFound = true;
                                }
                            }

                            if (!installFound)
                            {
                                //New install
                                Installation newInstall = new Installation
                                {
                                    platform = modifyInstalls[simPos].platform,
                                    installPath = modifyInstalls[simPos].installPath,
                                    packages = new List<InstallablePackage>{ package }
                                };
                                installations.Add(newInstall);
                            }

                            // installation.xml is saved after every package, so if a later package
                            // fails, the file still matches what is actually on disk.
                            UpdateInstallationFile((string)e.Argument);
                        }
                    }

                    // Once a simulator's packages are done, the activation code is written to an
                    // installation.ini in a Data folder. The relative location of that folder
                    // depends on whether the simulator type is MSFS.
                    if (modifyInstalls[simPos].platform == SimulatorDetection.SimulatorType.MSFS)
                    {
                        string actPath = Path.Combine(modifyInstalls[simPos].installPath, "tfdidesign-aircraft-md11\\Data");
                        if (!Directory.Exists(actPath))
                            Directory.CreateDirectory(actPath);

                        actPath = Path.Combine(actPath, "installation.ini");
                        List<string> actData = new List<string>();
                        actData.Add("[General]");
                        actData.Add("ActivationCode=" + (string)e.Argument);

                        File.WriteAllLines(actPath, actData);
                    }
                    else
                    {
                        string actPath = Path.Combine(modifyInstalls[simPos].installPath, "SimObjects\\Airplanes\\ValleDex_Design_MD-11\\Data");
                        if (!Directory.Exists(actPath))
                            Directory.CreateDirectory(actPath);

                        actPath = Path.Combine(actPath, "installation.ini");
                        List<string> actData = new List<string>();
                        actData.Add("[General]");
                        actData.Add("ActivationCode=" + (string)e.Argument);

                        File.WriteAllLines(actPath, actData);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions on this thread are turned into a false Result, not thrown, and the
                // completed handler checks both Result and Error.
                Log.Write("Error during update/install: " + ex.ToString());
                e.Result = false;
            }

            // Remove temp files
            foreach (string file in tempFiles)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log.Write("Error deleting temp file: " + ex.ToString());
                }
            }
        }

        private void BkgWkrInstall_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result can be null if DoWork itself threw before setting it, so it is checked first.
            if (e.Result != null && (bool)e.Result && e.Error == null)
            {
                Log.Write("Install/update complete");
                SetPage(Pages.Completed);
            }
            else
            {
                Log.Write("Install/update failed: " + e.Error?.ToString());
                SetPage(Pages.Failed);
            }
        }

        private void btn_uninstall_Click(object sender, RoutedEventArgs e)
        {
            // A No answer returns before any page change, so the selection stays as it is.
            if (MessageBox.Show("Are you sure you would like to uninstall the ValleDex Design MD-11 from the selected simulator(s)?", "Uninstall Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            txt_installTitle.Text = "UNINSTALLING THE ValleDex DESIGN MD-11";
            SetPage(Pages.Installing);
            bkgWkrUninstall.RunWorkerAsync(txb_activationCode.Password);
        }

        /// <summary>
        /// For each selected simulator, removes its activation ini and the files listed in every
        /// package's cache, then drops the installation and saves installation.xml. Progress counts
        /// one task per installed package.
        /// </summary>
        private void BkgWkrUninstall_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = true;

            try
            {
                UpdateProgress(-1, "Preparing to uninstall");
                Thread.Sleep(1000);

                double totalTasks = 0;
                double tasksComplete = 0;

                foreach (SimulatorDetection.SimulatorType sim in selectedSims)
                {
                    for (int i = 0; i < installations.Count; i++)
                    {
                        if (installations[i].platform == sim)
                            totalTasks += installations[i].packages.Count;
                    }
                }

                foreach (SimulatorDetection.SimulatorType sim in selectedSims)
                {
                    // The index only advances when nothing is removed. After RemoveAt, the next
                    // entry moves into the same index, so it is not skipped.
                    for (int sim2 = 0; sim2 < installations.Count; )
                    {
                        if (installations[sim2].platform == sim)
                        {
                            UpdateProgress((int)((tasksComplete / totalTasks) * 100), "Uninstalling from " + installations[sim2].platform.ToString());
                            Thread.Sleep(1000);

                            if (installations[sim2].platform == SimulatorDetection.SimulatorType.MSFS)
                            {
                                // Uses the same relative Data folders the install worker writes
                                // to, chosen by simulator type in the same way.
                                string actPath = Path.Combine(installations[sim2].installPath, "tfdidesign-aircraft-md11\\Data");
                                if (Directory.Exists(actPath))
                                {
                                    actPath = Path.Combine(actPath, "installation.ini");
                                    if (File.Exists(actPath))
                                        File.Delete(actPath);
                                }
                            }
                            else
                            {
                                string actPath = Path.Combine(installations[sim2].installPath, "SimObjects\\Airplanes\\ValleDex_Design_MD-11\\Data");
                                if (Directory.Exists(actPath))
                                {
                                    actPath = Path.Combine(actPath, "installation.ini");
                                    if (File.Exists(actPath))
                                        File.Delete(actPath);
                                }
                            }

                            foreach (InstallablePackage package in installations[sim2].packages)
                            {
                                string cacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValleDex Design MD-11\\Cache\\" + package.name + "." + installations[sim2].platform + ".cache");
                                RemovePackageFiles(cacheFile, installations[sim2].installPath);
                                tasksComplete += 1;
                                UpdateProgress((int)((tasksComplete / totalTasks) * 100));
                            }

                            installations.RemoveAt(sim2);
                        }
                        else
                            sim2++;
                    }
                }

                // Saved once at the end. If an exception happens midway, the file is not rewritten
                // and still lists the installations removed so far in memory.
                UpdateInstallationFile((string)e.Argument);
            }
            catch (Exception ex)
            {
                Log.Write("Uninstall error: " + ex.ToString());
                e.Result = false;
            }
        }

        /// <summary>
        /// The same completed and failed pages are used for install and uninstall, so only their
        /// title and description texts are changed here.
        /// </summary>
        private void BkgWkrUninstall_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result != null && (bool)e.Result && e.Error == null)
            {
                txt_titleComplete.Text = "UNINSTALL COMPLETE";
                txt_descrComplete.Text = "The ValleDex-Design MD-11 has been successfully uninstalled from the selected simulator(s).";
                Log.Write("Uninstall complete");
                SetPage(Pages.Completed);
            }
            else
            {
                txt_titleFailed.Text = "UNINSTALL FAILED";
                txt_descrFailed.Text = "The uninstallation of ValleDex-Design MD-11 from the selected simulator(s) has failed.";
                Log.Write("Uninstall failed: " + e.Error?.ToString());
                SetPage(Pages.Failed);
            }
        }

        /// <summary>
        /// Groups the controls of one simulator row so ProcessPackageData can fill every row with
        /// the same loop.
        /// </summary>
        private class SimUIData
        {
            public SimulatorDetection.SimulatorType simType;
            public StackPanel stackPanel;
            public CheckBox checkBox;
            public TextBlock installedVer;
            public TextBlock latestVer;
        }
    }
}
