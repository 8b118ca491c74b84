using N_Remo;
using Xunit;

// The tests share the database file beside the program and the user settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace N_Remo.Tests;

public class ButtonDatabaseTests
{
    private readonly ButtonDatabase database = new();

    public ButtonDatabaseTests()
    {
        // The database file persists between runs, so every stored button is removed first.
        foreach (ButtonSetting setting in database.LoadAll())
            database.Delete(setting.Name);
    }

    [Fact]
    public void SavedButtonIsFoundReplacedAndDeleted()
    {
        database.Save(new ButtonSetting { Name = "No001", NameContent = "TV", Left = 20, ZIndex = 1 });
        database.Save(new ButtonSetting { Name = "No002", NameContent = "Light" });

        Assert.Equal("TV", database.Load("No001")?.NameContent);
        Assert.Equal(new[] { "No001", "No002" }, database.LoadAll().Select(s => s.Name).Order());

        // Saving under an existing name replaces that record, so the count stays at 2.
        database.Save(new ButtonSetting { Name = "No001", NameContent = "Radio", Left = 40, ZIndex = 1 });

        ButtonSetting? replaced = database.Load("No001");
        Assert.Equal("Radio", replaced?.NameContent);
        Assert.Equal(40, replaced?.Left);
        Assert.Equal(2, database.LoadAll().Count);

        database.Delete("No001");

        Assert.Null(database.Load("No001"));
        Assert.Equal("No002", Assert.Single(database.LoadAll()).Name);
    }

    [Fact]
    public void MigrateButtonIdsRewritesOlderNamesAndTrimsOthers()
    {
        // Leading and trailing spaces, the Button prefix and lowercase no are the older forms
        // being rewritten.
        database.Save(new ButtonSetting { Name = " Button7 ", Data1 = "seven" });
        database.Save(new ButtonSetting { Name = "no12", Data1 = "twelve" });
        database.Save(new ButtonSetting { Name = " Light ", Data1 = "light" });
        database.Save(new ButtonSetting { Name = "No003", Data1 = "three" });

        database.MigrateButtonIds();

        // Button7 becomes No007 and no12 becomes No012, padded to three digits. Light is only
        // trimmed. Each Data1 stays with its button.
        Assert.Equal(
            new[] { "Light:light", "No003:three", "No007:seven", "No012:twelve" },
            database.LoadAll().Select(s => s.Name + ":" + s.Data1).Order());
    }
}
