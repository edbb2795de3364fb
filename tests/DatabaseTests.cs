using Elrator.Core.Data;

namespace Elrator.Tests;

public class DatabaseTests
{
    [Fact]
    public void SeededAdminLogsInAndWrongPasswordDoesNot()
    {
        using var dir = new TempDir();
        var db = new ElratorDatabase(dir.File("lab.db"));

        var ok = db.ValidateLoginFull("admin", "admin123");
        Assert.True(ok.Success);
        Assert.Equal("Admin", ok.Account.Role);
        Assert.False(db.ValidateLoginFull("admin", "wrong").Success);
    }

    [Fact]
    public void SettingsRoundTripAndMissingKeyGivesDefault()
    {
        using var dir = new TempDir();
        var db = new ElratorDatabase(dir.File("lab.db"));

        db.SetSetting("Theme", "dark");
        db.SetSetting("Theme", "light");
        Assert.Equal("light", db.GetSetting("Theme"));
        Assert.Equal("fallback", db.GetSetting("Missing", "fallback"));
    }
}
