/*
 * Checks ComNavigation's search and removal helpers against hand-built FakeCom trees: each test
 * wires the Projects, Programs, Next and Items links, calls one helper and asserts which node
 * comes back or which names are left. Sim builds the root whose Projects collection the project
 * lookups walk. FakeCom collections are indexed from 1, name lookup always throws, and leaves
 * throw on Count. So these tests pass only if the helpers scan collections by index and cope with
 * nodes that are not collections.
 */
using Step7ComHelper.Helpers;

namespace Step7.Tests;

/// <summary>
/// A plain object in place of a SIMATIC Manager COM object: the members that ComNavigation reaches
/// through dynamic, with collections indexed from 1. A leaf has no items, so reading its Count
/// throws, as it does on a COM block.
/// </summary>
public class FakeCom
{
    /// <summary>
    /// The items are copied into a new list, so Remove changes only this node's list and not the
    /// caller's array.
    /// </summary>
    public FakeCom(string name, params FakeCom[] items)
    {
        Name = name;
        Items = items.ToList();
    }

    /// <summary>
    /// Items is null, so Count throws. Blocks and sources are built this way, unlike folders, whose
    /// list can be empty.
    /// </summary>
    public static FakeCom Leaf(string name) => new(name) { Items = null };

    public List<FakeCom>? Items { get; set; }
    public string Name { get; }
    public string LogPath { get; set; } = "";
    public FakeCom? Next { get; set; }
    public FakeCom? Projects { get; set; }
    public FakeCom? Programs { get; set; }
    public int Count => Items?.Count ?? throw new InvalidOperationException("not a collection");
    /// <summary>
    /// Index 1 maps to Items[0], so a helper that indexes from 0 would miss the first item and then
    /// go out of range.
    /// </summary>
    public FakeCom Item(int index) => Items![index - 1];
    /// <summary>
    /// Because this always throws, a helper that looks items up by name fails every test that
    /// reaches it.
    /// </summary>
    public FakeCom Item(string name) => throw new InvalidOperationException("no lookup by name");
    public void Remove(int index) => Items!.RemoveAt(index - 1);
}

public class ComNavigationTests
{
    /// <summary>
    /// Builds the root object that the project lookups enter through its Projects collection.
    /// </summary>
    private static FakeCom Sim(params FakeCom[] projects) => new("S7") { Projects = new FakeCom("Projects", projects) };

    [Fact]
    public void FindProject_MatchesNameLogPathOrPart_AndTakesALoneProjectWithoutPath()
    {
        var line1 = new FakeCom("Line1") { LogPath = @"D:\Plants\Line1\Line1.s7p" };
        var line2 = new FakeCom("Line2") { LogPath = @"D:\Plants\Line2\Line2.s7p" };
        var sim = Sim(line1, line2);

        // The test expects FindProject to match a lower-case "line2" against the name "Line2", a
        // full LogPath, and a fragment of a path. An unknown name gives null. An empty name gives
        // null when there are two projects, but gives the only project when there is just one.
        Assert.Same(line2, ComNavigation.FindProject(sim, "line2"));
        Assert.Same(line1, ComNavigation.FindProject(sim, @"D:\Plants\Line1\Line1.s7p"));
        Assert.Same(line2, ComNavigation.FindProject(sim, @"Plants\Line2"));
        Assert.Null(ComNavigation.FindProject(sim, "Line3"));
        Assert.Null(ComNavigation.FindProject(sim, ""));
        Assert.Same(line1, ComNavigation.FindProject(Sim(line1), ""));
    }

    [Fact]
    public void FindProgram_MatchesNameOrLogPathPart_AndTakesTheFirstWithoutName()
    {
        var first = new FakeCom("S7 Program(1)") { LogPath = @"Line1\Station\CPU315\S7 Program(1)" };
        var second = new FakeCom("S7 Program(2)") { LogPath = @"Line1\Station\CPU416\S7 Program(2)" };
        var project = new FakeCom("Line1") { Programs = new FakeCom("Programs", first, second) };

        Assert.Same(second, ComNavigation.FindProgram(project, "s7 program(2)"));
        Assert.Same(second, ComNavigation.FindProgram(project, "CPU416"));
        // An empty program name gives the first program, and a path fragment such as "CPU416"
        // picks the program by its LogPath.
        Assert.Same(first, ComNavigation.FindProgram(project, ""));
        Assert.Null(ComNavigation.FindProgram(project, "CPU999"));
    }

    [Fact]
    public void FindBlocksContainer_TakesTheBlocksFolder_PreferringItsNonEmptyNext()
    {
        var inner = new FakeCom("Blocks", FakeCom.Leaf("OB1"));
        var german = new FakeCom("Bausteine") { Next = inner };
        var program = new FakeCom("S7 Program") { Next = new FakeCom("Program", new FakeCom("Quellen"), german) };
        // The Bausteine folder is found among the program's children, and its Next is returned
        // because it has an item.
        Assert.Same(inner, ComNavigation.FindBlocksContainer(program));

        german.Next = new FakeCom("empty");
        // Once Next has no items (Count 0), the folder itself is returned instead.
        Assert.Same(german, ComNavigation.FindBlocksContainer(program));

        // There is no blocks folder among the children here, and in the next case program.Next is
        // null. Both give null.
        Assert.Null(ComNavigation.FindBlocksContainer(new FakeCom("S7 Program") { Next = new FakeCom("Program", new FakeCom("Symbols")) }));
        Assert.Null(ComNavigation.FindBlocksContainer(new FakeCom("S7 Program")));
    }

    [Fact]
    public void FindSourcesContainer_TakesTheSourcesFolderNext_AlsoOneLevelDown()
    {
        var sources = new FakeCom("sources", FakeCom.Leaf("Motor"));
        var direct = new FakeCom("S7 Program") { Next = new FakeCom("Program", new FakeCom("Blocks"), new FakeCom("Quellen") { Next = sources }) };
        // The Next of the Quellen child is returned, skipping the Blocks child that comes before
        // it.
        Assert.Same(sources, ComNavigation.FindSourcesContainer(direct));

        var nested = new FakeCom("S7 Program")
        {
            Next = new FakeCom("Program", new FakeCom("Folder") { Next = new FakeCom("inner", new FakeCom("Sources") { Next = sources }) }),
        };
        // Sources sits one level down, under Folder.Next, and the diagnostic text names the folder
        // it was found under.
        var (container, diag) = ComNavigation.FindSourcesContainerWithDiag(nested);
        Assert.Same(sources, container);
        Assert.Contains("nested under 'Folder'", diag);

        var (none, noneDiag) = ComNavigation.FindSourcesContainerWithDiag(new FakeCom("S7 Program"));
        Assert.Null(none);
        Assert.StartsWith("program.Next is null", noneDiag);
    }

    [Fact]
    public void FindBlock_ScansByNameWithoutCase_ThenFollowsTheNextChain()
    {
        var fb1 = FakeCom.Leaf("FB1");
        // FC5 is the container's own Next, not one of its items, so the second lookup shows the
        // Next chain being followed after the item scan fails.
        var container = new FakeCom("Blocks", FakeCom.Leaf("OB1"), fb1) { Next = new FakeCom("FC5") };

        Assert.Same(fb1, ComNavigation.FindBlock(container, "fb1"));
        Assert.Same(container.Next, ComNavigation.FindBlock(container, "FC5"));
        Assert.Null(ComNavigation.FindBlock(container, "DB9"));
    }

    [Fact]
    public void RemoveBlocks_MatchesNormalizedNames_AndReturnsTheRawNamesRemoved()
    {
        // The test expects names to be compared without spaces or case, so "FB 10 " matches "fb10"
        // and "fc 3" matches "FC3", while "FB 99" is ignored. The raw names come back in reverse
        // container order, and an empty request removes nothing.
        var container = new FakeCom("Blocks", FakeCom.Leaf("FB 10 "), FakeCom.Leaf("FC1"), FakeCom.Leaf("DB2"), FakeCom.Leaf("fc 3"));

        var removed = ComNavigation.RemoveBlocksFromContainer(container, new List<string> { "fb10", "FC3", "FB 99" });

        Assert.Equal(new[] { "fc 3", "FB 10 " }, removed);
        Assert.Equal(new[] { "FC1", "DB2" }, container.Items!.Select(b => b.Name));
        Assert.Empty(ComNavigation.RemoveBlocksFromContainer(container, new List<string>()));
    }

    [Fact]
    public void RemoveSourceByName_RemovesOneSourceWhoseTrimmedNameMatches()
    {
        // Only one of "Motor" and " motor " is removed. The expected result keeps "Motor", so the
        // later entry is the one taken out.
        var container = new FakeCom("sources", FakeCom.Leaf("Motor"), FakeCom.Leaf(" motor "), FakeCom.Leaf("Pump"));

        ComNavigation.RemoveSourceByName(container, "MOTOR");

        Assert.Equal(new[] { "Motor", "Pump" }, container.Items!.Select(s => s.Name));
    }

    [Fact]
    public void CountAndExists_LookIntoDirectSubFolders()
    {
        var container = new FakeCom("Blocks",
            FakeCom.Leaf("OB1"),
            new FakeCom("System", FakeCom.Leaf("SFC 20"), FakeCom.Leaf("SFB4")),
            new FakeCom("Empty"));

        // OB1 counts as one block, System adds two and Empty adds none, which gives 3. "SFC20" is
        // found as "SFC 20" inside System, so lookups also reach direct subfolders.
        Assert.Equal(3, ComNavigation.CountBlocks(container));
        Assert.True(ComNavigation.BlockExistsInContainer(container, "SFC20"));
        Assert.True(ComNavigation.BlockExistsInContainer(container, "ob1"));
        Assert.False(ComNavigation.BlockExistsInContainer(container, "FB1"));
    }
}
