/*
 * Sets up the main window: it loads its XAML, applies the icon only if the file exists, then shows
 * the connections page in its root frame.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;

namespace RDSDataStudio.App;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        this.InitializeComponent();
        SetWindowIcon();
        RootFrame.Navigate(typeof(RDSDataStudio.App.Views.ConnectionsPage));
    }

    private void SetWindowIcon()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (File.Exists(iconPath))
            AppWindow.SetIcon(iconPath);
    }
}
