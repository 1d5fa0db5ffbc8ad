/*
 * Routes the toolbox page's clicks two ways: tile clicks ask the application's main window to
 * switch pages, and button clicks pass a fixed command string to TemizlikMain.ExecuteCmd. Any
 * exception from a command becomes a localized error popup instead of leaving the handler. The
 * handlers share no state and look up the host window afresh on every click.
 */
using System.Windows;
using System.Windows.Controls;
using TuneUP.Services;

namespace TuneUP.Pages;

public partial class ToolboxSection : UserControl
{
    public ToolboxSection()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The cast gives null when the main window is absent or is not a MainWindow, and the
    /// navigation handlers then do nothing.
    /// </summary>
    private MainWindow Host => System.Windows.Application.Current.MainWindow as MainWindow;

    /// <summary>
    /// This is wired to a Border's MouseLeftButtonUp event, which also works because
    /// MouseButtonEventArgs is a RoutedEventArgs, as in the other tile handlers.
    /// </summary>
    private void OpenBenchmark_Click(object sender, RoutedEventArgs e)
    {
        Host?.ShowBenchmarkSection();
    }

    private void OpenFileFinder_Click(object sender, RoutedEventArgs e)
    {
        Host?.ShowFileFinderSection();
    }

    private void OpenSecureShredder_Click(object sender, RoutedEventArgs e)
    {
        Host?.ShowSecureShredderSection();
    }

    private void OpenStartupManager_Click(object sender, RoutedEventArgs e)
    {
        Host?.ShowStartupManagerSection();
    }

    private void OpenUninstaller_Click(object sender, RoutedEventArgs e)
    {
        Host?.ShowUninstallerSection();
    }

    private void OpenControlPanel_Click(object sender, RoutedEventArgs e)
    {
        // The bare catch drops the exception details and shows the same generic localized message
        // for every tool.
        try { TemizlikMain.ExecuteCmd("control.exe"); } catch { ErrorPopup.Show(LocalizationManager.Instance["Error_OperationFailed"]); }
    }

    private void OpenDeviceManager_Click(object sender, RoutedEventArgs e)
    {
        try { TemizlikMain.ExecuteCmd("devmgmt.msc"); } catch { ErrorPopup.Show(LocalizationManager.Instance["Error_OperationFailed"]); }
    }

    private void OpenDirectXDiag_Click(object sender, RoutedEventArgs e)
    {
        try { TemizlikMain.ExecuteCmd("dxdiag.exe"); } catch { ErrorPopup.Show(LocalizationManager.Instance["Error_OperationFailed"]); }
    }

    private void OpenDiskManagement_Click(object sender, RoutedEventArgs e)
    {
        try { TemizlikMain.ExecuteCmd("diskmgmt.msc"); } catch { ErrorPopup.Show(LocalizationManager.Instance["Error_OperationFailed"]); }
    }

    private void OpenRegistryEditor_Click(object sender, RoutedEventArgs e)
    {
        try { TemizlikMain.ExecuteCmd("regedit.exe"); } catch { ErrorPopup.Show(LocalizationManager.Instance["Error_OperationFailed"]); }
    }

    private void OpenSystemInfo_Click(object sender, RoutedEventArgs e)
    {
        try { TemizlikMain.ExecuteCmd("sysdm.cpl"); } catch { ErrorPopup.Show(LocalizationManager.Instance["Error_OperationFailed"]); }
    }

    private void ShutdownComputer_Click(object sender, RoutedEventArgs e)
    {
        // The /s switch requests a shutdown and /t 0 sets a zero-second delay, and nothing here
        // asks for confirmation first.
        try { TemizlikMain.ExecuteCmd("shutdown /s /t 0"); } catch { ErrorPopup.Show(LocalizationManager.Instance["Error_OperationFailed"]); }
    }
}
