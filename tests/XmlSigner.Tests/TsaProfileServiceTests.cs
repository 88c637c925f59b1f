/*
 * Checks TsaProfileService persistence: the constructor deletes settings.json so each test starts
 * empty, the services save or delete profiles, and a fresh service then shows what was read back
 * from disk. UserProfiles drops the built-in profiles, so assertions see only saved ones.
 */
using XmlSigner.Models;
using XmlSigner.Services;

namespace XmlSigner.Tests;

/// <summary>settings.json lies beside the test assembly; each test starts without it.</summary>
public class TsaProfileServiceTests
{
    private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "settings.json");

    /// <summary>
    /// File.Delete does nothing when the file is absent; tests in one xUnit class run one at a
    /// time, so they don't clash over this shared file.
    /// </summary>
    public TsaProfileServiceTests() => File.Delete(SettingsFile);

    private static List<TsaProfile> UserProfiles(TsaProfileService service) =>
        service.GetAllProfiles().Where(p => !p.IsBuiltIn).ToList();

    [Fact]
    public void SavedProfilesAndLastUsedNameSurviveARestart()
    {
        var service = new TsaProfileService();
        Assert.True(service.SaveUserProfile(new TsaProfile { Name = "Lokalni", Url = "http://127.0.0.1:1/", Username = "ana", Password = "tajna" }));
        service.LastUsedProfileName = "Lokalni";

        var reopened = new TsaProfileService();

        var profile = Assert.Single(UserProfiles(reopened));
        Assert.Equal(("Lokalni", "http://127.0.0.1:1/", "ana", "tajna"), (profile.Name, profile.Url, profile.Username, profile.Password));
        Assert.Equal("Lokalni", reopened.LastUsedProfileName);
        // Built-in profiles must come first, in the same order as BuiltInProfiles.
        Assert.Equal(TsaProfileService.BuiltInProfiles.Select(p => p.Name),
                     reopened.GetAllProfiles().Take(TsaProfileService.BuiltInProfiles.Count).Select(p => p.Name));
    }

    [Fact]
    public void SavingAnExistingNameUpdatesThatProfile()
    {
        var service = new TsaProfileService();
        service.SaveUserProfile(new TsaProfile { Name = "Moj", Url = "http://stari/", Username = "ana" });
        service.SaveUserProfile(new TsaProfile { Name = "Moj", Url = "http://novi/" });

        var profile = Assert.Single(UserProfiles(new TsaProfileService()));
        Assert.Equal("http://novi/", profile.Url);
        // Saving under an existing name replaces the whole profile, so the earlier Username is not
        // kept.
        Assert.Null(profile.Username);
    }

    [Theory]
    [InlineData(" ", "http://tsa/")]
    [InlineData("Bez URL-a", "")]
    public void ProfileWithoutNameOrUrlIsRefused(string name, string url)
    {
        var service = new TsaProfileService();

        Assert.False(service.SaveUserProfile(new TsaProfile { Name = name, Url = url }));
        Assert.Empty(UserProfiles(service));
    }

    [Fact]
    public void DeletedProfileIsGoneAfterARestart()
    {
        var service = new TsaProfileService();
        service.SaveUserProfile(new TsaProfile { Name = "Prvi", Url = "http://prvi/" });
        service.SaveUserProfile(new TsaProfile { Name = "Drugi", Url = "http://drugi/" });

        service.DeleteUserProfile("Prvi");

        // Only the profile that was not deleted is read back by a new service.
        Assert.Equal("Drugi", Assert.Single(UserProfiles(new TsaProfileService())).Name);
    }

    [Fact]
    public void ProfileThatCannotBeWrittenIsReportedAsNotSaved()
    {
        // A folder in the settings file's place makes every write fail.
        Directory.CreateDirectory(SettingsFile);
        try
        {
            // Construction must succeed even with a folder in the file's place; only the save
            // reports the failure.
            var service = new TsaProfileService();

            Assert.False(service.SaveUserProfile(new TsaProfile { Name = "Lokalni", Url = "http://tsa/" }));
        }
        finally { Directory.Delete(SettingsFile); }
    }
}
