/*
 * Checks that importing "EntityId;Tag" lines through the connector entity appends each tag to the
 * description the host keeps for the matching entity. Every test gets a host holding two level
 * meters and the connector. Import joins the lines with "\n" and passes their UTF-8 bytes, and the
 * tests then read the result's log entries, its updated entities and the host's stored
 * descriptions. The tests cover a normal import, an unknown id, which gives a warning while the
 * other lines still apply, and malformed or short content, which rejects the whole file.
 */
using System.Text;
using FendaVia.Em2s;
using FendaVia.Influx.Entities;
using Lordetro.Em2s.Application.Modularity;

namespace FendaVia.Influx.MachineLearning.Tests;

/// <summary>
/// Import of an "EntityId;Tag" file through the synchronizable entity.
/// </summary>
public class ImportTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so these fields and the configured host
    /// are never shared between tests.
    /// </summary>
    readonly InfluxHost host = TestHost.Load();
    /// <summary>
    /// Its "Pump" description shows that an imported tag is joined after a comma, giving "Pump,ml".
    /// </summary>
    readonly LevelMeter first = TestHost.Meter("First", description: "Pump");
    readonly LevelMeter second = TestHost.Meter("Second");
    readonly MachineLearningSynchronizableEntity connector = new();

    /// <summary>
    /// The meters and connector must be in the host before Import runs, or no id would match.
    /// </summary>
    public ImportTests() => host.Configure(first, second, connector);

    Task<Lordetro.Em2s.Configuration.Services.AssetProviderSynchronizationResult> Import(params string[] lines) =>
        host.SynchronizeAsync(connector, Encoding.UTF8.GetBytes(string.Join("\n", lines)));

    string Description(EntityBase entity) => host.Entities.Single(current => current.Id == entity.Id).Description;

    [Fact]
    public async Task Import_TagsEachListedEntityOnceInANewVersion()
    {
        // With a null description the result is plain "north", with no leading comma.
        second.Description = null!;
        // The empty string becomes a blank line between the two entries, and the empty log shows
        // it is skipped without a message.
        var result = await Import($"{first.Id};ml", "", $"{second.Id};north");

        Assert.Empty(result.LogEntries);
        Assert.Equal("Pump,ml", Description(first));
        Assert.Equal("north", Description(second));
        Assert.Equal("Pump", first.Description);
        // Importing tags that are already present changes nothing, so no entity is updated a
        // second time.
        Assert.Empty((await Import($"{first.Id};ml", $"{second.Id};north")).UpdatedEntities);
    }

    [Fact]
    public async Task Import_WarnsOnAnUnknownIdAndStillAppliesTheOtherLines()
    {
        var result = await Import($"{Guid.NewGuid()};ml", $"{second.Id};ml");

        var entry = Assert.Single(result.LogEntries);
        // An unknown id is only a warning, unlike the errors in the theory below.
        Assert.Equal((Severity.Warning, "Missing entity"), (entry.Severity, entry.Message.ToString()));
        Assert.Equal("ml", Description(second));
    }

    /// <summary>
    /// "{0}" has one field, "{0};a;b" has three and "not-a-guid" cannot parse as an id, and all
    /// three give the format error, while a blank tag gives its own message.
    /// </summary>
    [Theory]
    [InlineData("ml;x", "Missing file content")]
    [InlineData("{0}", "Invalid file content. In file the expected format is \"EntityId;TagValue\")")]
    [InlineData("{0};a;b", "Invalid file content. In file the expected format is \"EntityId;TagValue\")")]
    [InlineData("not-a-guid;ml", "Invalid file content. In file the expected format is \"EntityId;TagValue\")")]
    [InlineData("{0}; ", "Tag content is required")]
    public async Task Import_RejectsShortContentOrAMalformedLineWhole(string line, string message)
    {
        // Short content stands alone; a malformed line follows a valid one, which must not apply either.
        var lines = message == "Missing file content" ? [line] : new[] { $"{second.Id};ml", string.Format(line, first.Id) };

        var result = await Import(lines);

        var entry = Assert.Single(result.LogEntries);
        Assert.Equal((Severity.Error, message), (entry.Severity, entry.Message.ToString()));
        Assert.Empty(result.UpdatedEntities);
        // The second meter keeps "" even though its valid line came before the bad one, so nothing
        // from a rejected file is applied.
        Assert.Equal("", Description(second));
    }
}
