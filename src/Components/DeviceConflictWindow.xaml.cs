/*
 * Defines the outcomes Cancel, ActivateHere and ContinueFree; Cancel is zero, so an unset value
 * means Cancel.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TuneUP.Modules;
using TuneUP.Theme;

namespace TuneUP.Components;

public enum DeviceConflictAction
{
    Cancel,
    ActivateHere,
    ContinueFree,
}
