using System.IO.Compression;
using N_Remo.Models;
using N_Remo.Properties;
using Xunit;

namespace N_Remo.Tests;

/// <summary>
/// Each test starts from an empty button database and default user settings. Both live in shared
/// storage, so test parallelization is disabled.
/// </summary>
public sealed class AppBackupServiceTests : IDisposable
{
    private readonly ButtonDatabase database = new();
    private readonly string folder = Directory.CreateTempSubdirectory("n-remo-backup").FullName;

    public AppBackupServiceTests()
    {
        foreach (ButtonSetting setting in database.LoadAll())
            database.Delete(setting.Name);

        // Reset stores the default values, clearing whatever an earlier test saved.
        Settings.Default.Reset();
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
        Settings.Default.Reset();
    }

    [Fact]
    public void ImportBringsBackTheExportedButtonsAndSettings()
    {
        database.Save(new ButtonSetting { Name = "No001", NameContent = "TV", Data1 = "{\"format\":\"us\"}" });
        Settings.Default.URL1 = "remo.local";
        Settings.Default.MainWindowWidth = 1024;
        Settings.Default.Save();
        string backup = Path.Combine(folder, "backup.nremo");

        AppBackupService.Export(backup, database);

        // Every value is changed after the export, so the asserts pass only if Import overwrites
        // them. No002 must also be gone, which Assert.Single checks.
        database.Delete("No001");
        database.Save(new ButtonSetting { Name = "No002", NameContent = "Light" });
        Settings.Default.URL1 = "other.local";
        Settings.Default.MainWindowWidth = 640;
        Settings.Default.Save();

        AppBackupService.Import(backup, database);
        // Reload drops the in-memory values 640 and other.local and rereads the stored ones.
        Settings.Default.Reload();

        ButtonSetting button = Assert.Single(database.LoadAll());
        Assert.Equal(("No001", "TV", "{\"format\":\"us\"}"), (button.Name, button.NameContent, button.Data1));
        Assert.Equal("remo.local", Settings.Default.URL1);
        Assert.Equal(1024, Settings.Default.MainWindowWidth);
    }

    [Fact]
    public void ImportOfAFileThatIsNotABackupThrowsAndChangesNothing()
    {
        database.Save(new ButtonSetting { Name = "No001" });
        string text = Path.Combine(folder, "text.nremo");
        File.WriteAllText(text, "not a backup");
        string zip = Path.Combine(folder, "other.zip");
        // A real zip without the expected content must be rejected too, not only a file that is
        // not a zip.
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry("readme.txt");

        Assert.Throws<InvalidDataException>(() => AppBackupService.Import(text, database));
        Assert.Throws<InvalidDataException>(() => AppBackupService.Import(zip, database));

        // The existing button survives both failed imports.
        Assert.Equal("No001", Assert.Single(database.LoadAll()).Name);
    }
}
