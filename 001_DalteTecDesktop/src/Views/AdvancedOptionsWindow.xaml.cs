using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using DalteTec.Core;
using DalteTec.Desktop.Services;

namespace DalteTec.Desktop.Views;

public partial class AdvancedOptionsWindow : Window
{
    private readonly IAppStateService? _appStateService;
    private readonly IMessageService? _messageService;
    private readonly string _dataDirectory;

    /// <summary>
    /// Holds clones, so edits affect the caller's columns only if it reads these back after
    /// WasSaved.
    /// </summary>
    public ObservableCollection<ColumnConfiguration> SearchColumns { get; } = new();

    /// <summary>
    /// Set only by Save; closing any other way leaves it false.
    /// </summary>
    public bool WasSaved { get; private set; }

    public AdvancedOptionsWindow(IEnumerable<ColumnConfiguration> searchColumns, IServiceProvider? serviceProvider = null)
    {
        InitializeComponent();

        // Get services from DI
        if (serviceProvider != null)
        {
            _appStateService = serviceProvider.GetService(typeof(IAppStateService)) as IAppStateService;
            _messageService = serviceProvider.GetService(typeof(IMessageService)) as IMessageService;
        }

        // Data directory: app data directory, or LocalApplicationData/Seltevan,LLC/DalteTec/Data
        _dataDirectory = _appStateService != null
            ? Path.Combine(_appStateService.GetAppDataDirectory(), "Data")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Seltevan,LLC", "DalteTec", "Data");

        foreach (var col in searchColumns)
        {
            // Cloning lets a cancelled dialog discard every checkbox change made here.
            SearchColumns.Add(col.Clone());
        }

        ColumnsItemsControl.ItemsSource = SearchColumns;
    }

    private void OnSaveSettingsClicked(object sender, RoutedEventArgs e)
    {
        WasSaved = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Debug mode is read at click time, so a change in state takes effect without reopening this
    /// window.
    /// </summary>
    private async void OnHelpClicked(object sender, RoutedEventArgs e)
    {
        // Check if debug mode is enabled to show algorithm description
        bool debugMode = false;
        if (_appStateService != null)
        {
            var state = await _appStateService.GetStateAsync();
            // A null state counts as non-debug, which hides the algorithm section.
            debugMode = state?.DebugMode ?? false;
        }

        var helpWindow = new AdvancedOptionsHelpWindow(debugMode);
        helpWindow.Owner = this;
        helpWindow.ShowDialog();
    }

    private void OnShowTitlesClicked(object sender, RoutedEventArgs e)
    {
        ShowFileContents("Titles (Honorifics)", "honorific.txt");
    }

    private void OnEditTitlesClicked(object sender, RoutedEventArgs e)
    {
        EditFile("Edit Titles (Honorifics)", "honorific.txt");
    }

    private void OnShowArticlesClicked(object sender, RoutedEventArgs e)
    {
        ShowFileContents("Articles", "articles.txt");
    }

    private void OnEditArticlesClicked(object sender, RoutedEventArgs e)
    {
        EditFile("Edit Articles", "articles.txt");
    }

    private void OnShowCustomValuesClicked(object sender, RoutedEventArgs e)
    {
        ShowFileContents("Custom Values", "custom.txt");
    }

    private void OnEditCustomValuesClicked(object sender, RoutedEventArgs e)
    {
        EditFile("Edit Custom Values", "custom.txt");
    }

    private void OnShowSynonymsClicked(object sender, RoutedEventArgs e)
    {
        ShowFileContents("Synonyms", "synonyms.txt");
    }

    private void OnEditSynonymsClicked(object sender, RoutedEventArgs e)
    {
        EditFile("Edit Synonyms", "synonyms.txt");
    }

    private void OnShowAddressAbbreviationsClicked(object sender, RoutedEventArgs e)
    {
        ShowFileContents("Address Abbreviations", "address_abbreviations.txt");
    }

    private void OnEditAddressAbbreviationsClicked(object sender, RoutedEventArgs e)
    {
        EditFile("Edit Address Abbreviations", "address_abbreviations.txt");
    }

    private void ShowFileContents(string title, string fileName)
    {
        // All word lists share one data directory; the names must match the files created at
        // startup.
        var filePath = Path.Combine(_dataDirectory, fileName);

        try
        {
            if (File.Exists(filePath))
            {
                var content = File.ReadAllText(filePath);
                if (string.IsNullOrWhiteSpace(content))
                {
                    // A file of only whitespace is reported as having no entries rather than shown
                    // as a blank box.
                    MessageBox.Show($"(No {title.ToLower()} defined)", $"Current {title}",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(content, $"Current {title}",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                // A missing file is never created here; only Edit opens the editor and passes it
                // the path.
                MessageBox.Show($"File not found: {filePath}\n\nPlease restart the application to create default files.",
                    $"Current {title}", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error reading file: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void EditFile(string title, string fileName)
    {
        var filePath = Path.Combine(_dataDirectory, fileName);

        try
        {
            // An absent file opens as an empty editor, and the editor receives the path to save
            // to.
            string content = "";
            if (File.Exists(filePath))
            {
                content = File.ReadAllText(filePath);
            }

            var editor = new TextEditorWindow(title, content, filePath);
            editor.Owner = this;
            // The info message requires both a true dialog result and the editor's own saved flag.
            if (editor.ShowDialog() == true && editor.WasSaved)
            {
                _messageService?.AddInfo($"Saved changes to {fileName}");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error editing file: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            _messageService?.AddError($"Error editing {fileName}: {ex.Message}");
        }
    }

    private void OnDefaultsForNameSearchClicked(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Apply Name Search defaults to all columns?\n\n" +
            "This will set:\n" +
            "- Equate Synonyms: ON\n" +
            "- Remove Titles: ON\n" +
            "- Remove Punctuation: ON\n" +
            "- Remove Articles: ON\n" +
            "- Remove Blanks: ON\n" +
            "- Remove Consecutive Blanks: ON\n" +
            "- Ignore Word Order: ON\n" +
            "- All other options: OFF",
            "Apply Name Search Defaults",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // The defaults change only the cloned columns; they are kept only if the user then
            // saves.
            foreach (var col in SearchColumns)
            {
                ApplyNameSearchDefaults(col);
            }
        }
    }

    private void OnDefaultsForGeneralSearchClicked(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Apply General Search defaults to all columns?\n\n" +
            "This will set:\n" +
            "- Remove Punctuation: ON\n" +
            "- Remove Consecutive Blanks: ON\n" +
            "- All other options: OFF",
            "Apply General Search Defaults",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            foreach (var col in SearchColumns)
            {
                ApplyGeneralSearchDefaults(col);
            }
        }
    }

    /// <summary>
    /// Applies the Name Search default configuration to a column.
    /// </summary>
    public static void ApplyNameSearchDefaults(ColumnConfiguration col)
    {
        // All three presets set every option, so applying one fully replaces the previous choices.
        col.CharsToMatch = "= 0";  // Exact match (position 0 = 0 characters allowed to differ)
        col.UsePhoneticMatch = false;  // Default to DalteTec (not phonetic)
        col.EquateSynonyms = true;
        col.EquateAddressAbbreviations = false;  // Off for name search
        col.RemoveTitles = true;
        col.RemovePunctuation = true;
        col.RemoveArticles = true;
        col.RemoveCustom = false;
        col.RemoveBlanks = true;
        col.RemoveConsecutiveBlanks = true;
        col.RemoveNumerics = false;
        col.RemoveNonNumerics = false;
        col.CaseSensitive = false;
        col.IgnoreWordOrder = true;
    }

    /// <summary>
    /// Applies the General Search default configuration to a column.
    /// </summary>
    public static void ApplyGeneralSearchDefaults(ColumnConfiguration col)
    {
        col.CharsToMatch = "= 0";  // Exact match (position 0 = 0 characters allowed to differ)
        col.UsePhoneticMatch = false;  // Default to DalteTec (not phonetic)
        col.EquateSynonyms = false;
        col.EquateAddressAbbreviations = false;
        col.RemoveTitles = false;
        col.RemovePunctuation = true;
        col.RemoveArticles = false;
        col.RemoveCustom = false;
        col.RemoveBlanks = false;
        col.RemoveConsecutiveBlanks = true;
        col.RemoveNumerics = false;
        col.RemoveNonNumerics = false;
        col.CaseSensitive = false;
        col.IgnoreWordOrder = false;
    }

    /// <summary>
    /// Applies the Address Search default configuration to a column.
    /// </summary>
    public static void ApplyAddressSearchDefaults(ColumnConfiguration col)
    {
        col.CharsToMatch = "= 0";  // Exact match (position 0 = 0 characters allowed to differ)
        col.UsePhoneticMatch = false;  // Default to DalteTec (not phonetic)
        col.EquateSynonyms = false;
        col.EquateAddressAbbreviations = true;  // ON for address search
        col.RemoveTitles = false;
        col.RemovePunctuation = true;
        col.RemoveArticles = false;
        col.RemoveCustom = false;
        col.RemoveBlanks = false;
        col.RemoveConsecutiveBlanks = true;
        col.RemoveNumerics = false;
        col.RemoveNonNumerics = false;
        col.CaseSensitive = false;
        col.IgnoreWordOrder = false;
    }

    /// <summary>
    /// Determines if a column name matches common address-related patterns.
    /// </summary>
    public static bool IsAddressColumn(string columnName)
    {
        // Null, empty and whitespace names are never address columns.
        if (string.IsNullOrWhiteSpace(columnName))
            return false;

        // Underscores and hyphens become spaces so "Mailing_Address" and "mailing-address" both
        // match "mailing address".
        var name = columnName.ToLowerInvariant()
            .Replace("_", " ")
            .Replace("-", " ");

        var addressPatterns = new[]
        {
            "address",
            "addr",
            "street address",
            "mailing address",
            "billing address",
            "shipping address",
            "home address",
            "work address",
            "business address",
            "physical address",
            "postal address",
            "residence",
            "location",
            "street",
            "street name",
            "street1",
            "street2",
            "address1",
            "address2",
            "address line",
            "addressline",
            "addr1",
            "addr2",
            "city state",
            "city state zip",
            "full address",
            "complete address"
        };

        foreach (var pattern in addressPatterns)
        {
            // Contains already covers equality; because "addr" and "street" are substrings, all
            // longer patterns with them are redundant, and a name such as "streetlight" also
            // matches.
            if (name == pattern || name.Contains(pattern))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Determines if a column name matches common PERSON NAME patterns only.
    /// Company/business names should NOT trigger name search defaults.
    /// </summary>
    public static bool IsNameColumn(string columnName)
    {
        if (string.IsNullOrWhiteSpace(columnName))
            return false;

        // The same normalisation as IsAddressColumn, so both checks see identical text.
        var name = columnName.ToLowerInvariant()
            .Replace("_", " ")
            .Replace("-", " ");

        // Patterns that indicate this is NOT a person name (should use general search)
        var excludePatterns = new[]
        {
            "company",
            "business",
            "organization",
            "organisation",
            "org name",
            "corporation",
            "corp name",
            "firm",
            "employer",
            "vendor",
            "supplier",
            "manufacturer",
            "merchant",
            "retailer",
            "brand",
            "enterprise",
            "product",
            "item",
            "sku",
            "part name",
            "model name",
            "article",
            "city",
            "country",
            "state",
            "province",
            "region",
            "location",
            "address",
            "street",
            "county",
            "district",
            "territory",
            "zip",
            "postal",
            "file",
            "folder",
            "directory",
            "project",
            "account",
            "database",
            "table",
            "column",
            "field",
            "server",
            "host",
            "domain",
            "url",
            "path",
            "application",
            "app name",
            "program",
            "module",
            "package",
            "service",
            "document",
            "report",
            "title",
            "description",
            "category",
            "tag",
            "label",
            "code",
            "id",
            "identifier",
            "reference",
            "number",
            "department",
            "team",
            "group",
            "division",
            "unit",
            "branch",
            "store",
            "shop",
            "office",
            "facility",
            "site",
            "venue",
            "event",
            "campaign",
            "promotion",
        };

        // Check for exclusion patterns first ("id" only as a separate word or suffix)
        var words = name.Split(' ');
        // Exclusions run before indicators, so "company name" or "city" never count as a person
        // name even though "name" or "first" also appear.
        foreach (var pattern in excludePatterns)
        {
            // A plain Contains on "id" would reject names such as "individual"; this checks for a
            // separate word or a suffix instead. "Paid" still ends in "id" and is excluded.
            if (pattern == "id"
                ? Array.IndexOf(words, "id") >= 0 || name.EndsWith("id")
                : name.Contains(pattern))
                return false;
        }

        // Short indicators like "first", "last" and "middle" match by substring, so "lastname"
        // matches and so does "last login"; "username" counts as a person name.
        var nameIndicators = new[]
        {
            "first name",
            "firstname",
            "fname",
            "last name",
            "lastname",
            "lname",
            "full name",
            "fullname",
            "middle name",
            "middlename",
            "mname",
            "given name",
            "givenname",
            "family name",
            "familyname",
            "surname",
            "forename",
            "maiden name",
            "nickname",
            "alias",
            "customer name",
            "customername",
            "employee name",
            "employeename",
            "patient name",
            "patientname",
            "client name",
            "clientname",
            "contact name",
            "contactname",
            "user name",
            "username",
            "member name",
            "membername",
            "student name",
            "studentname",
            "teacher name",
            "teachername",
            "author name",
            "authorname",
            "owner name",
            "ownername",
            "buyer name",
            "buyername",
            "seller name",
            "sellername",
            "applicant name",
            "applicantname",
            "candidate name",
            "candidatename",
            "recipient name",
            "recipientname",
            "sender name",
            "sendername",
            "person",
            "individual",
            "first",
            "last",
            "middle"
        };

        // More restrictive matching - only exact "name" or name-related compound words
        foreach (var indicator in nameIndicators)
        {
            // Both "title" and "article" are exclusions, so a column named "title" is never
            // treated as a name.
            if (name == indicator || name.Contains(indicator))
                return true;
        }

        // "name" alone only if it's exactly "name" (not "company name" or similar)
        if (name == "name")
            return true;

        // Reached for "name" variants such as "display name" that are neither excluded nor listed.
        return false;
    }
}
