/*
 * Drives a multi-page WPF installer: a setup page where the user picks a target folder, an
 * optional registration page, a progress page and a completion page. Setting the folder runs
 * RefreshInstallationMode, which sets existingInstallation. That flag, together with the database
 * choice, decides whether Continue_Click asks for registration and which mode switch
 * BuildEngineArguments passes to the engine. RunInstallerAsync extracts the embedded engine to a
 * unique temp folder, runs it elevated, waits for its exit code and switches to the completion
 * page. On failure the completion page shows a redacted tail of the installer log. Every visible
 * string is re-localized by walking the logical tree and mapping known English/Portuguese pairs.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using WpfMessageBox = System.Windows.MessageBox;

namespace NorriRel.Bootstrapper;

public partial class MainWindow
{
    /// <summary>
    /// Key under HKLM, read through both registry views, whose InstallDirectory value holds the
    /// remembered installation folder.
    /// </summary>
    private const string ProductRegistryKey = @"SOFTWARE\NorriRel";
    /// <summary>
    /// Manifest resource name of the embedded engine executable that ExtractEngineAsync writes to
    /// disk.
    /// </summary>
    private const string EngineResourceName = "NorriRel.Engine.exe";
    /// <summary>
    /// Fixed folder at the root of the drive holding Windows, for example D:\Windows gives a folder
    /// under D:\. Falls back to C:\ when no root can be derived.
    /// </summary>
    private static readonly string DefaultInstallationDirectory = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\", "NorriRel");
    private enum UserInterfaceLanguage { English, Portuguese }
    /// <summary>
    /// Current UI language. The constructor sets it from the OS culture, and
    /// LanguageSelector_SelectionChanged replaces it afterwards.
    /// </summary>
    private UserInterfaceLanguage selectedUserInterfaceLanguage;
    private bool PortugueseLanguageSelected => selectedUserInterfaceLanguage == UserInterfaceLanguage.Portuguese;
    /// <summary>
    /// One form client for the window's lifetime, reused by every registration attempt.
    /// </summary>
    private readonly HubSpotFormClient hubSpotFormClient = new();
    /// <summary>
    /// True when the chosen folder already holds retained state (see HasRetainedState). This
    /// selects the update panel, lets plain updates skip registration and picks the engine's
    /// database mode switch.
    /// </summary>
    private bool existingInstallation;

    public MainWindow()
    {
        // The language must be resolved before InitializeComponent, because handlers fired while
        // the XAML loads already read PortugueseLanguageSelected.
        selectedUserInterfaceLanguage = InstallerLanguage.ResolveInitialLanguage(System.Globalization.CultureInfo.CurrentUICulture.Name) == "pt-BR"
            ? UserInterfaceLanguage.Portuguese
            : UserInterfaceLanguage.English;
        InitializeComponent();
        // Provisional English label; ApplyLanguage rewrites it in the selected language a few
        // lines later.
        VersionLabel.Text = $"Version {GetProductVersion()} • Windows x64";
        // A folder remembered in the registry wins over the default. The assignment can already
        // raise InstallationPath_TextChanged, but that handler does nothing until both panels
        // exist.
        InstallationPath.Text = FindRememberedInstallationDirectory() ?? DefaultInstallationDirectory;
        // Index 1 is assumed to be the pt-BR item. Changing the index can raise
        // LanguageSelector_SelectionChanged, and ApplyLanguage is called again explicitly so the
        // text is localized either way.
        LanguageSelector.SelectedIndex = PortugueseLanguageSelected ? 1 : 0;
        ApplyLanguage();
        // Explicit refresh, so the existing-installation panels match the initial path even if
        // TextChanged fired too early to act.
        RefreshInstallationMode();
    }

    private void ChooseFolder_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The dialog starts in the typed folder when it exists, otherwise in the default folder.
        // Disposing it releases the WinForms dialog handle.
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = PortugueseLanguageSelected ? "Escolha a pasta do PelteVo Community" : "Choose the PelteVo Community folder",
            UseDescriptionForTitle = true,
            InitialDirectory = Directory.Exists(InstallationPath.Text) ? InstallationPath.Text : DefaultInstallationDirectory,
            ShowNewFolderButton = true
        };

        // Any result other than OK leaves the path unchanged.
        if (dialog.ShowDialog() == Forms.DialogResult.OK)
        {
            InstallationPath.Text = dialog.SelectedPath;
        }
    }

    private void InstallationPath_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs eventArgs)
    {
        // TextChanged can fire while InitializeComponent is still connecting named elements.
        // Refreshing before both panels exist would dereference null.
        if (ExistingInstallPanel is null || InstallationFolderPanel is null)
        {
            return;
        }

        RefreshInstallationMode();
    }

    private void ChooseAnotherFolder_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The flag is cleared and the panels are swapped at once. Assigning the default path below
        // re-runs RefreshInstallationMode through TextChanged when the text actually changes,
        // which recomputes the flag for that folder.
        existingInstallation = false;
        ExistingInstallPanel.Visibility = Visibility.Collapsed;
        InstallationFolderPanel.Visibility = Visibility.Visible;
        InstallationPath.Text = DefaultInstallationDirectory;
        // Opens the folder browser right away, starting from the default folder just assigned.
        ChooseFolder_Click(sender, eventArgs);
    }

    /// <summary>
    /// Shared handler for the database choice controls, also called directly by
    /// RefreshInstallationMode and ShowSetupPage to re-sync the buttons.
    /// </summary>
    private void InstallationSelectionChanged(object sender, RoutedEventArgs eventArgs)
    {
        // Returns early while the XAML is still loading and the button is not yet connected.
        if (ContinueButton is null)
        {
            return;
        }

        ContinueButton.IsEnabled = true;
        if (ChooseAnotherFolder is not null)
        {
            // "Install in another folder" is offered only when an existing installation would be
            // wiped, as an alternative to replacing it.
            ChooseAnotherFolder.Visibility = existingInstallation && ReplaceDatabase.IsChecked == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void LanguageSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs eventArgs)
    {
        // Selections whose value is not a string, such as a cleared selection, leave the language
        // unchanged.
        if (LanguageSelector.SelectedValue is not string selectedLanguage)
        {
            return;
        }

        // Only an exact pt-BR value, ignoring case, selects Portuguese; any other culture string
        // selects English.
        selectedUserInterfaceLanguage = string.Equals(selectedLanguage, "pt-BR", StringComparison.OrdinalIgnoreCase)
            ? UserInterfaceLanguage.Portuguese
            : UserInterfaceLanguage.English;
        ApplyLanguage();
    }

    /// <summary>
    /// Re-localizes the whole window in place. Texts already shown in either language are mapped
    /// through Translate, so switching back and forth works without keeping the original strings.
    /// </summary>
    private void ApplyLanguage()
    {
        // LanguageSelector stands in for "the XAML is loaded"; calls made before that are skipped.
        if (LanguageSelector is null)
        {
            return;
        }

        foreach (var visual in Descendants(this))
        {
            switch (visual)
            {
                // Only TextBlocks and string-content Buttons, CheckBoxes and ComboBoxItems are
                // handled. Controls whose content is another element are reached through the
                // recursive walk instead.
                case System.Windows.Controls.TextBlock { Text: not null } text:
                    text.Text = Translate(text.Text);
                    break;
                case System.Windows.Controls.Button { Content: string text } button:
                    button.Content = Translate(text);
                    break;
                case System.Windows.Controls.CheckBox { Content: string text } checkBox:
                    checkBox.Content = Translate(text);
                    break;
                case System.Windows.Controls.ComboBoxItem { Content: string text } item:
                    item.Content = Translate(text);
                    break;
            }
        }

        // The version label contains the version number, so it cannot be a dictionary key and is
        // rebuilt here instead.
        var version = GetProductVersion();
        VersionLabel.Text = PortugueseLanguageSelected
            ? $"Versão {version} • Windows x64"
            : $"Version {version} • Windows x64";
        // These two buttons are set directly after the loop, so their text does not depend on
        // matching a dictionary entry.
        LicenseButton.Content = PortugueseLanguageSelected
            ? "Ler licença do PelteVo Community Edition"
            : "Read PelteVo Community Edition license";
        PrivacyButton.Content = PortugueseLanguageSelected
            ? "Ler aviso de privacidade do cadastro"
            : "Read registration privacy notice";
    }

    /// <summary>
    /// Looks up a displayed string by either of its language forms and returns the form for the
    /// current language. For example, "Cancelar" in English mode matches the Portuguese half of the
    /// Cancel pair and returns "Cancel". Unknown strings, such as user input or error messages,
    /// come back unchanged.
    /// </summary>
    private string Translate(string source)
    {
        // Keys repeat the English text but are not used for lookup. The loop below scans the value
        // pairs, so a new entry only needs a correct pair.
        var translations = new Dictionary<string, (string English, string Portuguese)>
        {
            ["INSTALL PELTEVO COMMUNITY EDITION"] = ("INSTALL PELTEVO COMMUNITY EDITION", "INSTALAR PELTEVO COMMUNITY EDITION"),
            ["Prepare this installation"] = ("Prepare this installation", "Preparar esta instalação"),
            ["Choose how you want to install or update PelteVo Community."] = ("Choose how you want to install or update PelteVo Community.", "Escolha como deseja instalar ou atualizar o PelteVo Community Edition."),
            ["EXISTING INSTALLATION FOUND"] = ("EXISTING INSTALLATION FOUND", "INSTALAÇÃO EXISTENTE ENCONTRADA"),
            ["Choose what to update"] = ("Choose what to update", "Escolha o que atualizar"),
            ["Update the application only"] = ("Update the application only", "Atualizar somente a aplicação"),
            ["Keeps the current database, account, and local settings."] = ("Keeps the current database, account, and local settings.", "Mantém o banco, a conta e as configurações locais atuais."),
            ["Start a new installation"] = ("Start a new installation", "Iniciar uma nova instalação"),
            ["Removes the current application, database, and configuration. This cannot be undone."] = ("Removes the current application, database, and configuration. This cannot be undone.", "Remove a aplicação, o banco de dados e a configuração atuais. Esta ação não pode ser desfeita."),
            ["Install in another folder"] = ("Install in another folder", "Instalar em outra pasta"),
            ["INSTALLATION FOLDER"] = ("INSTALLATION FOLDER", "PASTA DE INSTALAÇÃO"),
            ["Choose or type a new installation folder. It will be created automatically."] = ("Choose or type a new installation folder. It will be created automatically.", "Escolha ou digite uma nova pasta de instalação. Ela será criada automaticamente."),
            ["Change"] = ("Change", "Alterar"),
            ["Cancel"] = ("Cancel", "Cancelar"),
            ["Read PelteVo Community Edition license"] = ("Read PelteVo Community Edition license", "Ler licença do PelteVo Community Edition"),
            ["Read registration privacy notice"] = ("Read registration privacy notice", "Ler aviso de privacidade do cadastro"),
            ["Continue"] = ("Continue", "Continuar"),
            ["FREE INSTALLATION REGISTRATION"] = ("FREE INSTALLATION REGISTRATION", "CADASTRO DA INSTALAÇÃO GRATUITA"),
            ["Register to continue"] = ("Register to continue", "Cadastre-se para continuar"),
            ["Complete this short registration to continue with the free installation. No account or sign-in is required."] = ("Complete this short registration to continue with the free installation. No account or sign-in is required.", "Preencha este cadastro curto para continuar com a instalação gratuita. Não é necessário criar conta nem fazer login."),
            ["First name"] = ("First name", "Nome"),
            ["Last name"] = ("Last name", "Sobrenome"),
            ["Email"] = ("Email", "E-mail"),
            ["Company"] = ("Company", "Empresa"),
            ["Job title"] = ("Job title", "Cargo"),
            ["Country or region"] = ("Country or region", "País ou região"),
            ["Primary use"] = ("Primary use", "Uso principal"),
            ["Business use"] = ("Business use", "Uso no negócio"),
            ["Education or research"] = ("Education or research", "Educação ou pesquisa"),
            ["Personal project"] = ("Personal project", "Projeto pessoal"),
            ["I accept the free edition license and privacy notice for this registration."] = ("I accept the free edition license and privacy notice for this registration.", "Aceito a licença da edição gratuita e o aviso de privacidade deste cadastro."),
            ["I want to receive occasional product news by email. (Optional)"] = ("I want to receive occasional product news by email. (Optional)", "Quero receber ocasionalmente novidades do produto por e-mail. (Opcional)"),
            ["These details are sent to HubSpot. No planning data, local files, machine name, or product login is collected."] = ("These details are sent to HubSpot. No planning data, local files, machine name, or product login is collected.", "Estes dados são enviados ao HubSpot. Nenhum dado de planejamento, arquivo local, nome da máquina ou login do produto é coletado."),
            ["Registering this free installation…"] = ("Registering this free installation…", "Registrando esta instalação gratuita…"),
            ["Checking registration…"] = ("Checking registration…", "Verificando cadastro…"),
            ["INSTALLING"] = ("INSTALLING", "INSTALANDO"),
            ["Preparing PelteVo"] = ("Preparing PelteVo", "Preparando o PelteVo"),
            ["The installer is preparing the local files."] = ("The installer is preparing the local files.", "O instalador está preparando os arquivos locais."),
            ["Do not close this window while installation is in progress."] = ("Do not close this window while installation is in progress.", "Não feche esta janela durante a instalação."),
            ["Copying the application and preparing private runtimes…"] = ("Copying the application and preparing private runtimes…", "Copiando a aplicação e preparando os runtimes privados…"),
            ["Updating the application and preserving local data…"] = ("Updating the application and preserving local data…", "Atualizando a aplicação e preservando os dados locais…"),
            ["Preparing the bundled PostgreSQL runtime and local data…"] = ("Preparing the bundled PostgreSQL runtime and local data…", "Preparando o runtime PostgreSQL incluído e os dados locais…"),
            ["INSTALLATION COMPLETE"] = ("INSTALLATION COMPLETE", "INSTALAÇÃO CONCLUÍDA"),
            ["INSTALLATION FAILED"] = ("INSTALLATION FAILED", "NÃO FOI POSSÍVEL CONCLUIR"),
            ["Everything is ready to configure"] = ("Everything is ready to configure", "Tudo pronto para configurar"),
            ["The installation could not be completed"] = ("The installation could not be completed", "A instalação não foi concluída"),
            ["Open PelteVo Community to set local credentials and start the platform."] = ("Open PelteVo Community to set local credentials and start the platform.", "Abra o PelteVo Community para definir as credenciais locais e iniciar a plataforma."),
            ["No service was started. Correct the reported issue and try again."] = ("No service was started. Correct the reported issue and try again.", "Nenhum serviço foi iniciado. Corrija o ponto informado e tente novamente."),
            ["Close"] = ("Close", "Fechar"),
            ["Open PelteVo Community"] = ("Open PelteVo Community", "Abrir PelteVo Community"),
            ["Back"] = ("Back", "Voltar"),
            ["View installation log"] = ("View installation log", "Ver log da instalação"),
            ["Credential-like values were masked. Review this text before sharing it in the forum."] = ("Credential-like values were masked. Review this text before sharing it in the forum.", "Valores semelhantes a credenciais foram mascarados. Revise o texto antes de compartilhá-lo no fórum."),
            ["Open log folder"] = ("Open log folder", "Abrir pasta de logs"),
            ["Copy diagnostics"] = ("Copy diagnostics", "Copiar diagnóstico"),
            ["Close details"] = ("Close details", "Fechar detalhes"),
            ["Copied"] = ("Copied", "Copiado")
        };

        // Linear scan with exact, case-sensitive comparison. A string differing by even one
        // character or ellipsis form is not translated.
        foreach (var (english, portuguese) in translations.Values)
        {
            if (source == english || source == portuguese)
            {
                return PortugueseLanguageSelected ? portuguese : english;
            }
        }

        return source;
    }

    /// <summary>
    /// Depth-first, pre-order walk of the logical tree, with each parent yielded before its
    /// children. OfType filters out non-element children, such as plain string content, which
    /// LogicalTreeHelper also returns.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// One button drives every page, and the currently visible page decides what a click means.
    /// async void is the event-handler form, so exceptions not caught in the awaited methods
    /// surface on the dispatcher.
    /// </summary>
    private async void Continue_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Completion page: after a failure, Continue shows "Back" and returns to setup. After a
        // success it starts the installed launcher and closes the window.
        if (CompletionPage.Visibility == Visibility.Visible)
        {
            if (installationFailed)
            {
                ShowSetupPage();
                return;
            }

            LaunchInstalledLauncher();
            Close();
            return;
        }

        // Registration page: local validation, then remote submission, then installation. Each
        // step stops the flow on failure and leaves the page open for corrections.
        if (RegistrationPage.Visibility == Visibility.Visible)
        {
            if (!ValidateRegistration())
            {
                return;
            }

            if (!await TryRegisterInstallationAsync())
            {
                return;
            }

            await RunInstallerAsync();
            return;
        }

        // Setup page: validation also normalizes InstallationPath.Text to a full path, which later
        // steps reuse.
        if (!ValidateInstallationChoice())
        {
            return;
        }

        if (existingInstallation)
        {
            // Replacing the database is destructive, so it needs a confirmation that defaults to
            // No. Anything but Yes keeps the user on the setup page.
            if (ReplaceDatabase.IsChecked == true && WpfMessageBox.Show("Esta opção remove o banco de dados e toda a configuração local do PelteVo Community. A ação não pode ser desfeita. Deseja continuar?", "Remover banco local?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Fresh installs and database replacements go through registration. An update that reuses
        // the database skips it and installs directly.
        if (!existingInstallation || ReplaceDatabase.IsChecked == true)
        {
            ShowRegistrationPage();
            return;
        }

        await RunInstallerAsync();
    }

    /// <summary>
    /// Returns from registration to setup without clearing the registration fields, so a later
    /// visit keeps what was typed.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs eventArgs)
    {
        RegistrationPage.Visibility = Visibility.Collapsed;
        SetupPage.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }

    private void ShowLicense_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The license resource has one name for both languages; only the title and error text are
        // localized.
        ShowEmbeddedDocument(
            "NorriRel.ProductLicense.md",
            PortugueseLanguageSelected ? "Licença do PelteVo Community Edition" : "PelteVo Community Edition license",
            PortugueseLanguageSelected
                ? "A licença não pôde ser carregada deste instalador."
                : "The license could not be loaded from this installer.");
    }

    private void ShowPrivacyNotice_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The privacy notice has a separate embedded resource per language.
        ShowEmbeddedDocument(
            PortugueseLanguageSelected
                ? "NorriRel.PrivacyNotice.pt-BR.md"
                : "NorriRel.PrivacyNotice.en.md",
            PortugueseLanguageSelected ? "Aviso de privacidade do cadastro" : "Registration privacy notice",
            PortugueseLanguageSelected
                ? "O aviso de privacidade não pôde ser carregado deste instalador."
                : "The privacy notice could not be loaded from this installer.");
    }

    /// <summary>
    /// Opens a read-only modal viewer for a text resource embedded in this executable. A missing
    /// resource shows loadError instead of throwing.
    /// </summary>
    private void ShowEmbeddedDocument(string resourceName, string title, string loadError)
    {
        using var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        if (resourceStream is null)
        {
            WpfMessageBox.Show(loadError, title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        using var reader = new StreamReader(resourceStream);
        // The brushes come from the window's resources by key. Owner plus CenterOwner keeps the
        // viewer centered above the installer.
        var window = new Window
        {
            Title = title,
            Owner = this,
            Width = 760,
            Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (System.Windows.Media.Brush)FindResource("Midnight"),
            Foreground = (System.Windows.Media.Brush)FindResource("Cloud"),
            Content = new System.Windows.Controls.TextBox
            {
                Text = reader.ReadToEnd(),
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Background = (System.Windows.Media.Brush)FindResource("Navy"),
                Foreground = (System.Windows.Media.Brush)FindResource("Cloud"),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(24),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
            }
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Tries the 64-bit registry view first, then the 32-bit one. A blank or missing value in both
    /// views yields null, and the constructor then falls back to the default folder.
    /// </summary>
    private static string? FindRememberedInstallationDirectory()
    {
        var directory = GetRememberedInstallationDirectory(RegistryView.Registry64);
        return string.IsNullOrWhiteSpace(directory)
            ? GetRememberedInstallationDirectory(RegistryView.Registry32)
            : directory;
    }

    private static string? GetRememberedInstallationDirectory(RegistryView registryView)
    {
        // OpenSubKey returns null when the product key is absent, and the null-conditional read
        // then yields null.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
        using var productKey = baseKey.OpenSubKey(ProductRegistryKey);
        var directory = productKey?.GetValue("InstallDirectory") as string;
        // Whitespace-only values count as absent.
        return string.IsNullOrWhiteSpace(directory) ? null : directory;
    }

    /// <summary>
    /// Re-evaluates the typed folder. An existing installation shows the update panel, a new folder
    /// shows the folder panel. The database choice is reset to reuse on every refresh, so a
    /// destructive choice never survives a change of folder.
    /// </summary>
    private void RefreshInstallationMode()
    {
        var installationDirectory = InstallationPath.Text.Trim();
        // Uses the trimmed text as typed. It is not normalized to a full path until
        // ValidateInstallationChoice runs.
        existingInstallation = HasRetainedState(installationDirectory);
        ExistingInstallPanel.Visibility = existingInstallation ? Visibility.Visible : Visibility.Collapsed;
        InstallationFolderPanel.Visibility = existingInstallation ? Visibility.Collapsed : Visibility.Visible;
        ExistingInstallationPath.Text = installationDirectory;
        ReuseDatabase.IsChecked = true;
        InstallationSelectionChanged(this, new RoutedEventArgs());
    }

    /// <summary>
    /// A folder counts as an existing installation when either the runtime config file or the
    /// database data directory's version marker is present. An empty or relative path just checks
    /// relative to the current directory and normally yields false.
    /// </summary>
    private static bool HasRetainedState(string installationDirectory)
    {
        return File.Exists(Path.Combine(installationDirectory, "state", "config", "runtime.json")) ||
            File.Exists(Path.Combine(installationDirectory, "state", "db", "data", "PG_VERSION"));
    }

    /// <summary>
    /// Accepts only absolute paths on a lettered local drive, for example E:\Apps\Tool. It rewrites
    /// the text box to the normalized path and returns false after showing a message on any
    /// rejection.
    /// </summary>
    private bool ValidateInstallationChoice()
    {
        var selectedPath = InstallationPath.Text.Trim();
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            WpfMessageBox.Show(PortugueseLanguageSelected ? "Escolha um diretório para a instalação." : "Choose an installation folder.", "PelteVo Community", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        try
        {
            // UNC paths such as \\server\share fail the drive-letter pattern, and relative paths
            // fail IsPathFullyQualified. A double quote is refused because the path is later
            // wrapped in quotes on the engine command line.
            if (!Path.IsPathFullyQualified(selectedPath) ||
                !Regex.IsMatch(selectedPath, @"^[A-Za-z]:[\\/]", RegexOptions.CultureInvariant) ||
                selectedPath.Contains('"'))
            {
                throw new ArgumentException("The path must start with a local drive letter.");
            }

            // Trailing separators are trimmed from both sides so roots compare equal. E:\ becomes
            // E: and its root E:\ also becomes E:, so installing directly into a drive root is
            // rejected. An existing file at the path is rejected too.
            var fullPath = Path.GetFullPath(selectedPath).TrimEnd('\\', '/');
            var root = Path.GetPathRoot(fullPath)?.TrimEnd('\\', '/');
            if (string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase) || File.Exists(fullPath))
            {
                throw new ArgumentException("The path must identify an installation folder.");
            }

            // The database choice is captured before the assignment below, because changing the
            // text re-runs RefreshInstallationMode, which checks ReuseDatabase again.
            var replaceDatabase = ReplaceDatabase.IsChecked;
            InstallationPath.Text = fullPath;
            // Restores the replace choice only for an existing installation; for a new folder it
            // always ends up unchecked.
            ReplaceDatabase.IsChecked = existingInstallation && replaceDatabase == true;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            WpfMessageBox.Show(
                PortugueseLanguageSelected
                    ? "Informe uma pasta válida em uma unidade local, por exemplo E:\\Aplicativos\\PelteVo Community. A pasta pode ser nova e será criada automaticamente."
                    : "Enter a valid folder on a local drive, for example E:\\Applications\\PelteVo Community. The folder may be new and will be created automatically.",
                "PelteVo Community",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }
    }

    /// <summary>
    /// Runs one installation attempt end to end. Every outcome ends on the completion page, and the
    /// temp folder is removed in finally whether the engine succeeded, failed or was never started.
    /// </summary>
    private async Task RunInstallerAsync()
    {
        ShowProgressPage();
        // A fresh GUID-named subfolder of the temp directory keeps concurrent or repeated runs
        // from sharing an engine file.
        var temporaryDirectory = Path.Combine(Path.GetTempPath(), "NorriRel", Guid.NewGuid().ToString("N"));
        var enginePath = Path.Combine(temporaryDirectory, "peltevo-community-engine.exe");
        // Cleared before the try, so if log creation fails, later AppendInstallerLog calls receive
        // null and do nothing instead of writing to an earlier run's log.
        currentInstallerLogPath = null;

        try
        {
            Directory.CreateDirectory(temporaryDirectory);
            currentInstallerLogPath = CreateInstallerLogPath();
            AppendInstallerLog(currentInstallerLogPath, $"Bootstrapper started. Version={GetProductVersion()}; Target={InstallationPath.Text.Trim()}; ExistingInstallation={existingInstallation}.");
            await ExtractEngineAsync(enginePath);
            ProgressDescription.Text = Translate("Copying the application and preparing private runtimes…");

            // The log path is passed to the engine so that it can append to the same file the
            // bootstrapper writes to.
            var arguments = BuildEngineArguments(currentInstallerLogPath);
            // "runas" triggers the Windows elevation prompt and needs UseShellExecute. That also
            // means the engine's output cannot be redirected, so the log file and the exit code
            // are the only results.
            using var engineProcess = Process.Start(new ProcessStartInfo
            {
                FileName = enginePath,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            }) ?? throw new InvalidOperationException("O mecanismo interno de instalação não pôde ser iniciado.");
            ProgressDescription.Text = existingInstallation
                ? Translate("Updating the application and preserving local data…")
                : Translate("Preparing the bundled PostgreSQL runtime and local data…");
            // The UI thread stays responsive while the elevated engine runs; only its exit code is
            // checked.
            await engineProcess.WaitForExitAsync();
            AppendInstallerLog(currentInstallerLogPath, $"Elevated engine exited with code {engineProcess.ExitCode}.");
            // Any nonzero exit code is treated as a failure and reported through the generic catch
            // below, with the code in the message.
            if (engineProcess.ExitCode != 0)
            {
                throw new InvalidOperationException($"O mecanismo de instalação terminou com o código {engineProcess.ExitCode}.");
            }

            ShowCompletionPage(true, null, currentInstallerLogPath);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            AppendInstallerLog(currentInstallerLogPath, "A instalação foi cancelada na confirmação do Windows.");
            ShowCompletionPage(false, "A instalação foi cancelada na confirmação do Windows.", currentInstallerLogPath);
        }
        catch (Exception exception)
        {
            AppendInstallerLog(currentInstallerLogPath, $"Bootstrapper failure: {exception}");
            ShowCompletionPage(false, exception.Message, currentInstallerLogPath);
        }
        finally
        {
            TryDeleteTemporaryDirectory(temporaryDirectory);
        }
    }

    /// <summary>
    /// Turns a registration exception into the text shown under the form. Network and timeout
    /// failures get a fixed message in either language. Otherwise English passes the message
    /// through, and Portuguese maps the known English messages, falling back to the original text.
    /// </summary>
    private string LocalizeRegistrationFailure(Exception exception)
    {
        if (exception is HttpRequestException or TaskCanceledException)
        {
            return PortugueseLanguageSelected
                ? "Não foi possível acessar o serviço de cadastro. Verifique a conexão e tente novamente."
                : "We could not reach the registration service. Check your connection and try again.";
        }

        if (!PortugueseLanguageSelected)
        {
            return exception.Message;
        }

        return exception.Message switch
        {
            "We could not verify this email address. Check for typos or use another address." => "Não foi possível verificar este e-mail. Confira se há erros de digitação ou use outro endereço.",
            "HubSpot rejected the registration data. Check the fields and try again." => "O HubSpot recusou os dados do cadastro. Confira os campos e tente novamente.",
            "The registration service is temporarily busy. Wait a moment and try again." => "O serviço de cadastro está temporariamente ocupado. Aguarde um momento e tente novamente.",
            "The registration service is temporarily unavailable. Try again shortly." => "O serviço de cadastro está temporariamente indisponível. Tente novamente em instantes.",
            _ when exception.Message.StartsWith("The registration could not be completed (HTTP ", StringComparison.Ordinal) => "O cadastro não pôde ser concluído. Tente novamente em instantes.",
            _ => exception.Message
        };
    }

    /// <summary>
    /// Submits the form data and reports success as a bool. The button is disabled during the
    /// request to block double submission and is restored in finally on every path.
    /// </summary>
    private async Task<bool> TryRegisterInstallationAsync()
    {
        RegistrationError.Visibility = Visibility.Collapsed;
        ContinueButton.IsEnabled = false;
        ContinueButton.Content = Translate("Checking registration…");
        try
        {
            await hubSpotFormClient.SubmitAsync(BuildRegistrationData());
            return true;
        }
        catch (Exception exception)
        {
            RegistrationError.Text = LocalizeRegistrationFailure(exception);
            RegistrationError.Visibility = Visibility.Visible;
            // Focus goes to the email field on every failure, including network failures.
            ContactEmail.Focus();
            return false;
        }
        finally
        {
            ContinueButton.IsEnabled = true;
            ContinueButton.Content = Translate("Continue");
        }
    }

    /// <summary>
    /// Collects the trimmed form fields. The usage type comes from the selected ComboBoxItem's Tag,
    /// falling back to "business" when nothing is selected or the Tag is null.
    /// </summary>
    private RegistrationData BuildRegistrationData()
    {
        var selectedUsageType = (ContactUsageType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "business";
        var version = GetProductVersion();
        return new RegistrationData(
            ContactFirstName.Text.Trim(),
            ContactLastName.Text.Trim(),
            ContactEmail.Text.Trim(),
            ContactCompany.Text.Trim(),
            ContactJobTitle.Text.Trim(),
            ContactCountry.Text.Trim(),
            selectedUsageType,
            PortugueseLanguageSelected ? "pt-BR" : "en",
            version,
            version,
            Environment.OSVersion.VersionString,
            MarketingOptIn.IsChecked == true);
    }

    /// <summary>
    /// Local checks that run before any network call: all six text fields must be non-blank, the
    /// email must pass ExtractEmailDomain and the terms box must be checked. Each failure shows a
    /// message and returns false.
    /// </summary>
    private bool ValidateRegistration()
    {
        if (string.IsNullOrWhiteSpace(ContactFirstName.Text) ||
            string.IsNullOrWhiteSpace(ContactLastName.Text) ||
            string.IsNullOrWhiteSpace(ContactEmail.Text) ||
            string.IsNullOrWhiteSpace(ContactCompany.Text) ||
            string.IsNullOrWhiteSpace(ContactJobTitle.Text) ||
            string.IsNullOrWhiteSpace(ContactCountry.Text))
        {
            WpfMessageBox.Show(PortugueseLanguageSelected
                ? "Preencha nome, sobrenome, e-mail, empresa, cargo e país ou região para continuar."
                : "Enter first name, last name, email, company, job title, and country or region to continue.",
                "PelteVo Community", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        try
        {
            // Called only for its validation; the returned domain is discarded, and an
            // InvalidOperationException marks the address as invalid.
            HubSpotFormClient.ExtractEmailDomain(ContactEmail.Text);
        }
        catch (InvalidOperationException exception)
        {
            WpfMessageBox.Show(PortugueseLanguageSelected
                ? "Informe um endereço de e-mail válido."
                : exception.Message,
                "PelteVo Community", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        if (TermsAccepted.IsChecked != true)
        {
            WpfMessageBox.Show(PortugueseLanguageSelected
                ? "Aceite a licença da edição gratuita e o aviso de privacidade para continuar."
                : "Accept the free edition license and privacy notice to continue.",
                "PelteVo Community", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        return true;
    }

    private void ShowRegistrationPage()
    {
        SetupPage.Visibility = Visibility.Collapsed;
        RegistrationPage.Visibility = Visibility.Visible;
        RegistrationError.Visibility = Visibility.Collapsed;
        // Re-localizes so the newly shown page's texts match the current language.
        ApplyLanguage();
        BackButton.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Visible;
        ContinueButton.IsEnabled = true;
    }

    /// <summary>
    /// Writes the embedded engine to enginePath. FileMode.CreateNew fails if the file already
    /// exists, which the fresh GUID folder from RunInstallerAsync prevents.
    /// </summary>
    private static async Task ExtractEngineAsync(string enginePath)
    {
        using var engineStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EngineResourceName)
            ?? throw new InvalidOperationException("O mecanismo de instalação não está presente no executável.");
        await using var outputStream = new FileStream(enginePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await engineStream.CopyToAsync(outputStream);
    }

    /// <summary>
    /// Builds the engine command line. For example, an existing folder reused in English with
    /// E:\Apps\Tool\ typed gives /S /REUSE_DATABASE=1 /UI_LANGUAGE=en /INSTALL_LOG="…"
    /// /INSTALL_DIR="E:\Apps\Tool". New installs pass no mode switch, which leaves a harmless
    /// double space.
    /// </summary>
    private string BuildEngineArguments(string installerLogPath)
    {
        var installModeArgument = existingInstallation
            ? ReplaceDatabase.IsChecked == true ? "/REPLACE_DATABASE=1" : "/REUSE_DATABASE=1"
            : string.Empty;
        var languageArgument = PortugueseLanguageSelected ? "/UI_LANGUAGE=pt-BR" : "/UI_LANGUAGE=en";
        var logArgument = $"/INSTALL_LOG=\"{installerLogPath}\"";
        // A trailing backslash is removed because, under standard Windows argument parsing, a
        // backslash just before the closing quote would escape the quote and merge the following
        // text into the path.
        var normalizedInstallationDirectory = InstallationPath.Text.Trim().TrimEnd('\\');
        var directoryArgument = $"/INSTALL_DIR=\"{normalizedInstallationDirectory}\"";
        return $"/S {installModeArgument} {languageArgument} {logArgument} {directoryArgument}";
    }

    /// <summary>
    /// Hides every other page and all three buttons, so nothing can be clicked while the engine
    /// runs.
    /// </summary>
    private void ShowProgressPage()
    {
        ProgressEyebrow.Text = Translate("INSTALLING");
        ProgressTitle.Text = Translate("Preparing PelteVo");
        ProgressDescription.Text = Translate("The installer is preparing the local files.");
        ProgressFooter.Text = Translate("Do not close this window while installation is in progress.");
        SetupPage.Visibility = Visibility.Collapsed;
        RegistrationPage.Visibility = Visibility.Collapsed;
        CompletionPage.Visibility = Visibility.Collapsed;
        ProgressPage.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;
        ContinueButton.Visibility = Visibility.Collapsed;
    }

    private void ShowCompletionPage(bool success, string? message, string? installerLogPath)
    {
        ProgressPage.Visibility = Visibility.Collapsed;
        CompletionPage.Visibility = Visibility.Visible;
        RegistrationPage.Visibility = Visibility.Collapsed;
        // Remembered for Continue_Click, which treats Continue as "Back" after a failure.
        installationFailed = !success;
        CompletionEyebrow.Text = success ? Translate("INSTALLATION COMPLETE") : Translate("INSTALLATION FAILED");
        CompletionEyebrow.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        CompletionTitle.Text = success ? Translate("Everything is ready to configure") : Translate("The installation could not be completed");
        CompletionDescription.Text = success
            ? Translate("Open PelteVo Community to set local credentials and start the platform.")
            : Translate("No service was started. Correct the reported issue and try again.");
        CompletionError.Text = message ?? string.Empty;
        CompletionError.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        // The diagnostics panel opens automatically only on failure, with a larger window to fit
        // it.
        InstallerDiagnosticPanel.Visibility = success ? Visibility.Collapsed : Visibility.Visible;
        ShowInstallerDiagnosticsButton.Visibility = Visibility.Collapsed;
        InstallerDiagnosticText.Text = success
            ? string.Empty
            : BuildInstallerDiagnostics(message, installerLogPath);
        InstallerDiagnosticText.ScrollToHome();
        // Size pairs 1020×720 and 1180×850 match those used by ShowSetupPage and the diagnostics
        // toggle handlers.
        Width = success ? 1020 : 1180;
        Height = success ? 720 : 850;
        CancelButton.Visibility = Visibility.Visible;
        CancelButton.Content = Translate("Close");
        ContinueButton.Visibility = Visibility.Visible;
        ContinueButton.IsEnabled = true;
        ContinueButton.Content = success ? Translate("Open PelteVo Community") : Translate("Back");
    }

    /// <summary>
    /// Log of the most recent attempt, also read by OpenInstallerLogFolder_Click. It stays null
    /// when the log could not be created.
    /// </summary>
    private string? currentInstallerLogPath;
    /// <summary>
    /// Set only by ShowCompletionPage and read only by Continue_Click on the completion page.
    /// </summary>
    private bool installationFailed;

    /// <summary>
    /// Creates a logs folder under the user's local application data and returns a new file name
    /// there. The second-resolution timestamp plus a GUID keeps runs in the same second from
    /// colliding.
    /// </summary>
    private static string CreateInstallerLogPath()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorriRel",
            "logs");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, $"installer-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.log");
    }

    private static void AppendInstallerLog(string? installerLogPath, string message)
    {
        // A missing log path makes logging a silent no-op, so failures before log creation do not
        // throw a second time.
        if (string.IsNullOrWhiteSpace(installerLogPath))
        {
            return;
        }

        // The folder is recreated in case it was removed since the path was built.
        Directory.CreateDirectory(Path.GetDirectoryName(installerLogPath)!);
        // Each line starts with a round-trip ("O") timestamp that includes the UTC offset.
        File.AppendAllText(
            installerLogPath,
            $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}",
            Encoding.UTF8);
    }

    /// <summary>
    /// Builds the failure report shown in the diagnostics panel: environment header, failure
    /// message, then at most the last 128 KiB of the log. The whole text passes through
    /// RedactDiagnostics before it is displayed or copied.
    /// </summary>
    private string BuildInstallerDiagnostics(string? failureMessage, string? installerLogPath)
    {
        var text = new StringBuilder()
            .AppendLine("PelteVo Community - installation diagnostics")
            .AppendLine($"Generated: {DateTimeOffset.Now:O}")
            .AppendLine($"Installer version: {GetProductVersion()}")
            .AppendLine($"Operating system: {Environment.OSVersion}")
            .AppendLine($"Target: {InstallationPath.Text.Trim()}")
            .AppendLine($"Failure: {failureMessage ?? "No additional error message was provided."}")
            .AppendLine()
            .AppendLine("Sensitive credential-like values are masked below. Review the text before sharing it.")
            .AppendLine($"Full installer log: {installerLogPath ?? "unavailable"}")
            .AppendLine()
            .AppendLine("===== installer log (tail) =====");

        if (!string.IsNullOrWhiteSpace(installerLogPath) && File.Exists(installerLogPath))
        {
            text.Append(ReadTextTail(installerLogPath, 128 * 1024));
        }
        else
        {
            text.AppendLine("The installer log was not created.");
        }

        return RedactDiagnostics(text.ToString());
    }

    /// <summary>
    /// Reads at most maximumBytes from the end of the file. For example, a 300 KiB log gives an
    /// offset of 307200 − 131072 = 176128 bytes. FileShare.ReadWrite allows reading while another
    /// process still has the file open for writing.
    /// </summary>
    private static string ReadTextTail(string path, int maximumBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var offset = Math.Max(0, stream.Length - maximumBytes);
        stream.Seek(offset, SeekOrigin.Begin);
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        var content = reader.ReadToEnd();
        // When the whole file fits, it is returned unchanged with no marker.
        if (offset <= 0)
        {
            return content;
        }

        // After seeking into the middle of the file, everything up to the first newline is a
        // partial line and is dropped. A tail with no newline is kept whole.
        var firstCompleteLine = content.IndexOf('\n');
        return "[Earlier log content omitted]" + Environment.NewLine +
            (firstCompleteLine < 0 ? content : content[(firstCompleteLine + 1)..]);
    }

    /// <summary>
    /// Masks credential-like values and the user profile path. For example, "token=abc123;" becomes
    /// "token=[REDACTED];" and "Authorization: Bearer xyz" becomes "Authorization: [REDACTED]". The
    /// patterns are matched case-insensitively.
    /// </summary>
    private static string RedactDiagnostics(string diagnostics)
    {
        var redacted = Regex.Replace(
            diagnostics,
            @"(?i)(authorization\s*:\s*)(basic|bearer)\s+[^\s]+",
            "$1[REDACTED]");
        // Targets password values in URL query strings, stopping at the next & or whitespace.
        redacted = Regex.Replace(redacted, @"(?i)([?&]password=)[^&\s]+", "$1[REDACTED]");
        redacted = Regex.Replace(
            redacted,
            @"(?i)(password|passwd|pwd|secret|token|authorization|api[_-]?key)(\s*[:=]\s*)([^\s,;]+)",
            "$1$2[REDACTED]");
        // Replacing the profile path hides the Windows user name from file paths in the report.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return string.IsNullOrWhiteSpace(userProfile)
            ? redacted
            : redacted.Replace(userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
    }

    private void CopyInstallerDiagnostics_Click(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // The clipboard can be held by another process, in which case SetText throws
            // ExternalException, handled below.
            System.Windows.Clipboard.SetText(InstallerDiagnosticText.Text);
            CopyInstallerDiagnosticsButton.Content = Translate("Copied");
        }
        catch (ExternalException)
        {
            // Clipboard failures reuse the completion error line instead of opening a dialog.
            CompletionError.Text = PortugueseLanguageSelected
                ? "A área de transferência está ocupada. Tente copiar novamente."
                : "The clipboard is busy. Try copying again.";
            CompletionError.Visibility = Visibility.Visible;
        }
    }

    private void CloseInstallerDiagnostics_Click(object sender, RoutedEventArgs eventArgs)
    {
        InstallerDiagnosticPanel.Visibility = Visibility.Collapsed;
        ShowInstallerDiagnosticsButton.Visibility = Visibility.Visible;
        // Collapsing the panel returns to the success-size height, and
        // ShowInstallerDiagnostics_Click restores 850.
        Height = 720;
    }

    private void ShowInstallerDiagnostics_Click(object sender, RoutedEventArgs eventArgs)
    {
        InstallerDiagnosticPanel.Visibility = Visibility.Visible;
        ShowInstallerDiagnosticsButton.Visibility = Visibility.Collapsed;
        // Resets the label in case a previous copy changed it to "Copied".
        CopyInstallerDiagnosticsButton.Content = Translate("Copy diagnostics");
        Height = 850;
    }

    private void OpenInstallerLogFolder_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Does nothing when no log was created in this session.
        if (string.IsNullOrWhiteSpace(currentInstallerLogPath))
        {
            return;
        }

        // explorer's /select switch opens the containing folder with the log file highlighted.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{currentInstallerLogPath}\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Restores the setup page after a failed attempt and re-syncs the buttons through
    /// InstallationSelectionChanged. The typed folder and database choice stay as they were.
    /// </summary>
    private void ShowSetupPage()
    {
        CompletionPage.Visibility = Visibility.Collapsed;
        SetupPage.Visibility = Visibility.Visible;
        RegistrationPage.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = Translate("Cancel");
        ContinueButton.Content = Translate("Continue");
        InstallerDiagnosticPanel.Visibility = Visibility.Collapsed;
        ShowInstallerDiagnosticsButton.Visibility = Visibility.Collapsed;
        Width = 1020;
        Height = 720;
        InstallationSelectionChanged(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Starts the installed launcher with the bundled javaw and the installation folder as its home
    /// property. If either file is missing, a warning is shown and the window still closes
    /// afterwards.
    /// </summary>
    private void LaunchInstalledLauncher()
    {
        var installDirectory = InstallationPath.Text.Trim();
        var javaw = Path.Combine(installDirectory, "runtime", "java", "bin", "javaw.exe");
        var launcherJar = Path.Combine(installDirectory, "launcher", "peltevo-community-launcher.jar");
        if (!File.Exists(javaw) || !File.Exists(launcherJar))
        {
            WpfMessageBox.Show("A instalação terminou, mas o launcher não foi encontrado. Abra novamente o atalho do PelteVo Community Edition.", "PelteVo Community Edition", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // UseShellExecute false with CreateNoWindow starts javaw directly with no console window.
        // The returned Process is not kept.
        Process.Start(new ProcessStartInfo
        {
            FileName = javaw,
            Arguments = $"-Dpeltevo.home=\"{installDirectory}\" -jar \"{launcherJar}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }

    /// <summary>
    /// Best-effort cleanup. IO and access errors are swallowed so a locked file cannot replace the
    /// installation result. A missing directory raises DirectoryNotFoundException, an IOException,
    /// and is ignored too.
    /// </summary>
    private static void TryDeleteTemporaryDirectory(string temporaryDirectory)
    {
        try
        {
            Directory.Delete(temporaryDirectory, true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reads the informational version attribute of this executable and returns "local" when the
    /// attribute is absent.
    /// </summary>
    private static string GetProductVersion()
    {
        return Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "local";
    }

}
