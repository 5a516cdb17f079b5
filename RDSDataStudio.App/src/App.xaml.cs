using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using RdsDataStudio.Core.Services;

namespace RDSDataStudio.App;

public partial class App : Application
{
    private Window? _window;

    /// <summary>Shared service store, built at launch.</summary>
    public static AppStore Store { get; private set; } = null!;

    /// <summary>The active connection; null until one is set.</summary>
    public static Guid? ActiveConnectionId { get; set; }

    public App()
    {
        this.InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var dataDir = ResolveDataDir();
        // Set before the window exists, since MainWindow's constructor navigates to the first page
        // at once; Store is null until here.
        Store = new AppStore(dataDir, new WindowsCredentialStore(dataDir));
        Store.PrimeCredentialCache();

        _window = new MainWindow();
        _window.Activate();
    }

    /// <summary>Local storage root: the app's LocalFolder, or a LocalAppData fallback in unpackaged mode.</summary>
    private static string ResolveDataDir()
    {
        try
        {
            // ApplicationData.Current throws without package identity, which routes unpackaged
            // runs to the fallback.
            return Windows.Storage.ApplicationData.Current.LocalFolder.Path;
        }
        catch
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RDSDataStudio");
            // The fallback may not exist yet; this is a no-op when it does.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
