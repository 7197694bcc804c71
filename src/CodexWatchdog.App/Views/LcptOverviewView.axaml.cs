/*
 * Avalonia user control whose constructor only loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace CodexWatchdog.App.Views;

public partial class LcptOverviewView : UserControl
{
    public LcptOverviewView()
    {
        InitializeComponent();
    }
}
