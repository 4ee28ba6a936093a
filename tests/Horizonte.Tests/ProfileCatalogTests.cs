/*
 * Checks ProfileCatalog on a temporary folder: creating named profiles, listing them, resolving an
 * id to its folder and remembering the last profile used. Principal comes first in List, followed
 * by the created profiles sorted by name, with alfa ahead of Zeta despite the capital letter.
 * Names are refused when they are blank after trimming, null, longer than 32 characters, contain a
 * control character, or repeat an existing name ignoring case. Resolve of an unknown id falls back
 * to the main profile, whose folder is Dir itself.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ProfileCatalogTests : TempFolder
{
    [Fact]
    public void CreateListsProfilesAfterMainSortedByName()
    {
        var catalog = new ProfileCatalog(Dir);
        // The padded name is listed as Zeta, so surrounding spaces are trimmed before the name is
        // stored.
        catalog.Create(" Zeta ");
        var alfa = catalog.Create("alfa");
        Assert.Equal(new[] { "Principal", "alfa", "Zeta" }, catalog.List().Select(p => p.Name));
        Assert.Equal(alfa.Folder, catalog.Resolve(alfa.Id).Folder);
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("123456789012345678901234567890123")]
    [InlineData("principal")]
    public void CreateRefusesEmptyLongOrDuplicateName(string name)
    {
        var catalog = new ProfileCatalog(Dir);
        catalog.Create("Casa");
        Assert.Throws<ArgumentException>(() => catalog.Create(name));
        // Only Principal and Casa remain, so a refused name creates nothing.
        Assert.Equal(2, catalog.List().Length);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("a\tb")]
    public void CreateRefusesNullOrControlCharacterButAccepts32(string name)
    {
        var catalog = new ProfileCatalog(Dir);
        Assert.Throws<ArgumentException>(() => catalog.Create(name));
        Assert.Equal(32, catalog.Create(new string('n', 32)).Name.Length);
    }

    [Fact]
    public void ListLeavesOutFoldersThatAreNotProfiles()
    {
        var catalog = new ProfileCatalog(Dir);
        catalog.Create("beta");
        string perfis = Path.Combine(Dir, "Perfis");
        void Folder(string name, string title)
        {
            Directory.CreateDirectory(Path.Combine(perfis, name));
            if (title != null) File.WriteAllText(Path.Combine(perfis, name, "nome.txt"), title);
        }
        // Each folder fails in one way: a name that is not a 32-digit hex id, no nome.txt, a
        // nome.txt that is too large, or a tab in the name.
        Folder("nao-e-guid", "Outro");
        Folder(Guid.NewGuid().ToString("N"), null);
        // A valid name padded past 256 bytes: only the size of nome.txt leaves it out.
        Folder(Guid.NewGuid().ToString("N"), "Longo" + new string(' ', 252));
        Folder(Guid.NewGuid().ToString("N"), "a\tb");
        Assert.Equal(new[] { "Principal", "beta" }, catalog.List().Select(p => p.Name));
    }

    [Fact]
    public void RememberThenLastProfileRoundTrips()
    {
        var catalog = new ProfileCatalog(Dir);
        // With nothing remembered yet, LastProfile gives MainId.
        Assert.Equal(ProfileCatalog.MainId, catalog.LastProfile());
        var work = catalog.Create("Trabalho");
        catalog.Remember(work);
        Assert.Equal(work.Id, new ProfileCatalog(Dir).LastProfile());
    }

    [Fact]
    public void SecondRememberReplacesTheLastProfile()
    {
        var catalog = new ProfileCatalog(Dir);
        catalog.Remember(catalog.Create("Casa"));
        var work = catalog.Create("Trabalho");
        catalog.Remember(work);
        Assert.Equal(work.Id, catalog.LastProfile());
    }

    [Fact]
    public void ResolveOfUnknownIdGivesMainProfile()
    {
        // A well-formed id with no profile folder behind it.
        var profile = new ProfileCatalog(Dir).Resolve("0123456789abcdef0123456789abcdef");
        Assert.Equal(ProfileCatalog.MainId, profile.Id);
        Assert.Equal(Dir, profile.Folder);
    }
}
