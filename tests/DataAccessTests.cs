using System.Configuration;
using DataAccess;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DataAccessTests
{
    // Sets Constring as a caller's config holds it; null removes it.
    static void SetConstring(string value)
    {
        Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        config.AppSettings.Settings.Remove("Constring");
        if (value != null)
        {
            config.AppSettings.Settings.Add("Constring", value);
        }
        config.Save();
        ConfigurationManager.RefreshSection("appSettings");
    }

    [Fact]
    public void MissingSettingThrowsAndFailsTheCheck()
    {
        SetConstring(null);
        Assert.ThrowsAny<Exception>(() => TRINETRA_DataAccess.GetString());
        Assert.ThrowsAny<Exception>(() => TRINETRA_DataAccess.GetConnection());
        Assert.False(TRINETRA_DataAccess.CheckDBConnection());
    }

    [Fact]
    public void CheckIsFalseWhenNoServerAnswers()
    {
        SetConstring("Data Source=127.0.0.1,1;User ID=sa;Password=x;Connect Timeout=2");
        Assert.False(TRINETRA_DataAccess.CheckDBConnection());
    }
}
