/*
 * Checks the desktop's saved settings and its message log. AppStateService writes a state object
 * to app_state.json in the app-data directory and reads it back. It falls back to defaults when
 * that file is absent, malformed or holds null lists. ColumnConfiguration fills in cleaning
 * options when a column becomes a search column, and MessageService counts messages by severity.
 * The state tests write and delete that same file, which is why these classes share the AppData
 * collection.
 */
using DalteTec.Desktop.Services;
using DalteTec.Desktop.Views;

namespace DalteTec.Tests;

/// <summary>Tests that share the app-data directory run one at a time.</summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public class AppDataCollection { }

[Collection("AppData")]
public class DesktopStateTests
{
    /// <summary>
    /// The path comes from a fresh service's directory, so every test here deletes the same file
    /// the service reads and writes.
    /// </summary>
    private static string StateFile => Path.Combine(new AppStateService().GetAppDataDirectory(), "app_state.json");

    [Fact]
    public async Task AppState_SavedByOneInstance_IsLoadedByTheNext()
    {
        // Separate AppStateService instances load, save and reload the state, so the reload cannot
        // reuse the first instance's object and must go through the file.
        var state = await new AppStateService().GetStateAsync();
        state.SimilarityThreshold = 91;
        state.UseTransitiveGrouping = false;
        state.ColumnConfigurations = new() { new ColumnConfigState { ColumnName = "Name", IsSearchColumn = true, CharsToMatch = "= 4" } };
        state.PostgreSql = new PostgreSqlSettings { Host = "db", Port = "5433" };
        await new AppStateService().SaveStateAsync(state);

        var loaded = await new AppStateService().GetStateAsync();
        Assert.Equal(91, loaded.SimilarityThreshold);
        Assert.False(loaded.UseTransitiveGrouping);
        Assert.Equal("= 4", Assert.Single(loaded.ColumnConfigurations).CharsToMatch);
        Assert.Equal("5433", loaded.PostgreSql!.Port);
        // Removing the file lets later tests in the collection start from defaults.
        File.Delete(StateFile);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("{\"AvailableColumns\": null, \"ColumnConfigurations\": null}")]
    public async Task AppState_MissingOrBadFile_GivesDefaults(string? content)
    {
        var service = new AppStateService();
        // The directory must exist before the file can be written; the null case deletes the file
        // instead, to cover a missing file.
        service.EnsureAppDataDirectoryExists();
        if (content == null) File.Delete(StateFile);
        else await File.WriteAllTextAsync(StateFile, content);

        var state = await service.GetStateAsync();
        // Each assertion checks a default; the third data case shows that null lists in the file
        // still come back non-null.
        Assert.True(state.ThreadCount > 0);
        Assert.Equal(100, state.ReportEveryRecords);
        Assert.True(state.RemoveSubsetGroups);
        Assert.True(state.UseTransitiveGrouping);
        Assert.NotNull(state.AvailableColumns);
        Assert.NotNull(state.ColumnConfigurations);
        File.Delete(StateFile);
    }

    [Fact]
    public void ColumnConfiguration_BecomingASearchColumn_TakesDefaultsForItsKind()
    {
        // Setting IsSearchColumn applies defaults by column name. "First Name" gets title removal
        // and synonyms, "Street Address" gets address abbreviations, and "Company" gets neither.
        var name = new ColumnConfiguration { ColumnName = "First Name", IsSearchColumn = true };
        var address = new ColumnConfiguration { ColumnName = "Street Address", IsSearchColumn = true };
        var other = new ColumnConfiguration { ColumnName = "Company", IsSearchColumn = true };

        Assert.True(name.RemoveTitles);
        Assert.True(name.EquateSynonyms);
        Assert.True(address.EquateAddressAbbreviations);
        Assert.False(address.EquateSynonyms);
        Assert.False(other.EquateSynonyms);
        Assert.False(other.EquateAddressAbbreviations);

        // IsMatchOnly also turns the column into a search column, so the name defaults apply to it
        // too.
        var matchOnly = new ColumnConfiguration { ColumnName = "Surname", IsMatchOnly = true };
        Assert.True(matchOnly.IsSearchColumn);
        Assert.True(matchOnly.EquateSynonyms);
    }

    [Fact]
    public void MessageLog_CountsEachSeverityAsSettingsReadsThem()
    {
        IMessageService messages = new MessageService();
        messages.AddInfo("copied");
        messages.AddWarning("missing resource");
        messages.AddWarning("trial expired");
        messages.AddError("failed");

        // Counts come back as an (info, warning, error) tuple; these four messages give (1, 2, 1).
        var (info, warning, error) = messages.GetMessageCounts();

        Assert.Equal((1, 2, 1), (info, warning, error));
        // Messages keep the order they were added in, so index 1 is the first warning.
        Assert.Equal("missing resource", messages.GetMessages()[1].Message);
    }
}
