/*
 * Checks that the preset store keeps one preset per name: a second save under "Walls" replaces the
 * first, and every field of the replacement reads back from disk. The store's location is
 * redirected through XDG_CONFIG_HOME to a fresh folder per run, so the first load starts empty.
 */
using ParameterExchange.Core;
using Xunit;

namespace ParameterExchange.Tests;

public class PresetTests
{
    [Fact]
    public void Saving_under_an_existing_name_replaces_that_preset()
    {
        // The store's folder follows the user's application data, here a temporary one.
        string folder = Path.Combine(Path.GetTempPath(), "parameter-exchange-tests", Guid.NewGuid().ToString("N"));
        // The old value is kept so the finally block can restore it, since the process environment
        // is shared by all tests.
        string previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        try
        {
            Assert.Empty(LinkDefinitionStore.LoadAll());
            LinkDefinitionStore.Save(new LinkDefinition { Name = "Walls", CategoryIds = { -2000011 } });
            LinkDefinitionStore.Save(new LinkDefinition { Name = "Doors", CategoryIds = { -2000023 } });
            LinkDefinitionStore.Save(new LinkDefinition
            {
                Name = "Walls",
                CategoryIds = { -2000011, -2000023 },
                ParameterKeys = { "Instance|BIP|-1001203", "Type|NAME|Finish" },
                ActiveViewOnly = true,
                WriteBaseline = true,
                FilterParameterKey = "Instance|BIP|-1001203",
                FilterContains = "W1",
            });

            Assert.StartsWith(folder, LinkDefinitionStore.FilePath);
            var all = LinkDefinitionStore.LoadAll();
            // Two entries rather than three show the replacement, and the second entry is the
            // replaced Walls preset with both categories.
            Assert.Equal(new[] { "Doors", "Walls" }, all.Select(p => p.Name));
            var walls = all[1];
            Assert.Equal(new long[] { -2000011, -2000023 }, walls.CategoryIds);
            Assert.Equal(new[] { "Instance|BIP|-1001203", "Type|NAME|Finish" }, walls.ParameterKeys);
            Assert.Equal((true, true, "Instance|BIP|-1001203", "W1"),
                         (walls.ActiveViewOnly, walls.WriteBaseline, walls.FilterParameterKey, walls.FilterContains));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }
}
