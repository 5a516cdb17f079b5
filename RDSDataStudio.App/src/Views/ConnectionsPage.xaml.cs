/*
 * Lets the user pick, edit, save, delete and test the connections kept in App.Store. Refresh
 * rebuilds the list and passes the chosen connection, or a blank one, to Edit, which copies it
 * into the form and fetches its credentials separately from the store. The field _editing is the
 * connection the form stands for: Save and Delete act on its Id. Selecting a list item, including
 * the selection Refresh makes, sets App.ActiveConnectionId.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RdsDataStudio.Core.Models;
using RdsDataStudio.Core.Services;

namespace RDSDataStudio.App.Views;

/// <summary>
/// The saved connections with their colour dots, a form that edits the selected one or a new one,
/// and the pick of the active connection.
/// </summary>
public sealed partial class ConnectionsPage : Page
{
    /// <summary>
    /// Only its Id is read back, so saving a form opened on a listed connection replaces that entry
    /// instead of adding one.
    /// </summary>
    private ConnectionConfig _editing = new();

    public ConnectionsPage()
    {
        this.InitializeComponent();
        ColorBox.ItemsSource = ConnectionPalette.Names;
        Refresh(App.ActiveConnectionId);
    }

    /// <summary>
    /// Reloads the list and edits the connection with that id, selected (and so active), or a new one.
    /// </summary>
    private void Refresh(Guid? selectId)
    {
        ConnectionList.ItemsSource = App.Store.Connections.ToList();
        // A null id matches nothing, so Refresh(null) leaves no selection and opens a blank form.
        var selected = App.Store.Connections.FirstOrDefault(c => c.Id == selectId);
        ConnectionList.SelectedItem = selected;
        Edit(selected ?? new ConnectionConfig());
    }

    private void Edit(ConnectionConfig config)
    {
        _editing = config;
        NameBox.Text = config.Name;
        RegionBox.Text = config.Region;
        ClusterArnBox.Text = config.ClusterArn;
        SecretArnBox.Text = config.SecretArn;
        DatabaseBox.Text = config.Database;
        AccessKeyIdBox.Text = config.AccessKeyId;
        // An unknown colour name shows as gray, the first name, as the palette draws it.
        ColorBox.SelectedIndex = Math.Max(0, ConnectionPalette.Names.ToList().IndexOf(config.ColorName));
        // Secrets are not part of ConnectionConfig; a connection with none stored shows empty
        // password boxes.
        var credentials = App.Store.LoadCredentials(config.Id);
        SecretAccessKeyBox.Password = credentials?.SecretAccessKey ?? "";
        SessionTokenBox.Password = credentials?.SessionToken ?? "";
        // Only a connection already in the store can be deleted; a blank new one leaves the button
        // off.
        DeleteButton.IsEnabled = App.Store.Connections.Contains(config);
        StatusText.Text = "";
    }

    /// <summary>
    /// Builds a new object rather than changing _editing, so nothing stored changes until Save, and
    /// Test can use the form as typed. With no colour chosen (index -1), the first name is used.
    /// </summary>
    private ConnectionConfig FormConfig() => new()
    {
        Id = _editing.Id,
        Name = NameBox.Text.Trim(),
        Region = RegionBox.Text.Trim(),
        ClusterArn = ClusterArnBox.Text.Trim(),
        SecretArn = SecretArnBox.Text.Trim(),
        Database = DatabaseBox.Text.Trim(),
        AccessKeyId = AccessKeyIdBox.Text.Trim(),
        ColorName = ConnectionPalette.Names[Math.Max(0, ColorBox.SelectedIndex)],
    };

    /// <summary>
    /// The secret key is kept untrimmed; an empty token box gives null rather than an empty token.
    /// </summary>
    private AwsSecretCredentials FormCredentials() => new()
    {
        SecretAccessKey = SecretAccessKeyBox.Password,
        SessionToken = SessionTokenBox.Password.Length > 0 ? SessionTokenBox.Password : null,
    };

    private void ConnectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ConnectionList.SelectedItem is not ConnectionConfig config) return;
        App.ActiveConnectionId = config.Id;
        Edit(config);
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // The active connection stays as it was, since the selection handler ignores a null
        // selection.
        ConnectionList.SelectedItem = null;
        Edit(new ConnectionConfig());
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var config = FormConfig();
        App.Store.UpsertConnection(config);
        App.Store.SaveCredentials(config.Id, FormCredentials());
        // Refresh selects the saved connection, which also makes it active; the status is set
        // afterwards because Edit blanks it.
        Refresh(config.Id);
        StatusText.Text = "Saved.";
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        App.Store.DeleteConnection(_editing.Id);
        if (App.ActiveConnectionId == _editing.Id) App.ActiveConnectionId = null;
        Refresh(null);
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        var config = FormConfig();
        var credentials = FormCredentials();
        if (!config.IsComplete)
        {
            // Fields are named in form order: with region and database blank, the status reads
            // "Missing: region, database."
            var missing = new[] { ("region", config.Region), ("cluster ARN", config.ClusterArn), ("secret ARN", config.SecretArn),
                                  ("database", config.Database), ("access key ID", config.AccessKeyId) }
                .Where(field => field.Item2.Length == 0).Select(field => field.Item1);
            StatusText.Text = "Missing: " + string.Join(", ", missing) + ".";
            return;
        }
        if (credentials.IsEmpty)
        {
            StatusText.Text = "Missing: secret access key.";
            return;
        }
        StatusText.Text = "Testing…";
        try
        {
            using var service = new RdsDataService(config, credentials);
            await service.TestConnectionAsync();
            StatusText.Text = $"Connected to {config.Database}.";
        }
        catch (RdsDataException ex)
        {
            StatusText.Text = ex.Message;
        }
    }
}
