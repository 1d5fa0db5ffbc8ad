/*
 * Defines the outcomes Cancel, ActivateHere and ContinueFree; Cancel is zero, so an unset value
 * means Cancel.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace TuneUP.Components;

public enum DeviceConflictAction
{
    Cancel,
    ActivateHere,
    ContinueFree,
}

/// <summary>
/// Asks what to do when the paid account is active on another device. Action stays Cancel when
/// the window is closed without a choice.
/// </summary>
public partial class DeviceConflictWindow : Window
{
    public DeviceConflictAction Action { get; private set; }

    public DeviceConflictWindow(string deviceLabel)
    {
        InitializeComponent();
        MessageText.Text = string.Format(Services.LocalizationManager.Instance["DeviceConflict_Message"], deviceLabel);
    }

    private void Choose(DeviceConflictAction action)
    {
        Action = action;
        Close();
    }

    private void ActivateHere_Click(object sender, RoutedEventArgs e) => Choose(DeviceConflictAction.ActivateHere);

    private void ContinueFree_Click(object sender, RoutedEventArgs e) => Choose(DeviceConflictAction.ContinueFree);

    private void Cancel_Click(object sender, RoutedEventArgs e) => Choose(DeviceConflictAction.Cancel);
}

public static class DeviceConflictPopup
{
    public static DeviceConflictAction Show(string deviceLabel)
    {
        var window = new DeviceConflictWindow(deviceLabel);
        if (Application.Current?.MainWindow is { IsVisible: true } owner)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.ShowDialog();
        return window.Action;
    }
}
