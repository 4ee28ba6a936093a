using System;
using System.Linq;
using Xunit;

public class ProfileCatalogTests : TempFolder
{
    [Fact]
    public void CreateListsProfilesAfterMainSortedByName()
    {
        var catalog = new ProfileCatalog(Dir);
        catalog.Create(" Zeta ");
        var alfa = catalog.Create("alfa");
        Assert.Equal(new[] { "Principal", "alfa", "Zeta" }, catalog.List().Select(p => p.Name));
        Assert.Equal(alfa.Folder, catalog.Resolve(alfa.Id).Folder);
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("123456789012345678901234567890123")]
    [InlineData("principal")]
    [InlineData("CASA")]
    public void CreateRefusesEmptyLongOrDuplicateName(string name)
    {
        var catalog = new ProfileCatalog(Dir);
        catalog.Create("Casa");
        Assert.Throws<ArgumentException>(() => catalog.Create(name));
        Assert.Equal(2, catalog.List().Length);
    }

    [Fact]
    public void RememberThenLastProfileRoundTrips()
    {
        var catalog = new ProfileCatalog(Dir);
        Assert.Equal(ProfileCatalog.MainId, catalog.LastProfile());
        var work = catalog.Create("Trabalho");
        catalog.Remember(work);
        Assert.Equal(work.Id, new ProfileCatalog(Dir).LastProfile());
    }

    [Fact]
    public void ResolveOfUnknownIdGivesMainProfile()
    {
        var profile = new ProfileCatalog(Dir).Resolve("0123456789abcdef0123456789abcdef");
        Assert.Equal(ProfileCatalog.MainId, profile.Id);
        Assert.Equal(Dir, profile.Folder);
    }
}
