// Stand-in for the STEP 7 project-file library, written from the bridge's calls. A project is read
// from a JSON description of its folders, blocks, symbols and sources, not from STEP 7's own files.
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DotNetSiemensPLCToolBoxLibrary.DataTypes;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Projectfolders;
using DotNetSiemensPLCToolBoxLibrary.DataTypes.Projectfolders.Step7V5;

namespace DotNetSiemensPLCToolBoxLibrary.Projectfiles;

public class Project
{
    public MnemonicLanguage ProjectLanguage { get; set; }

    /// <summary>The root folder, named after the project.</summary>
    public ProjectFolder ProjectStructure { get; set; } = new();

    /// <summary>Every folder below the root, gathered when the project is loaded.</summary>
    [JsonIgnore]
    public List<ProjectFolder> AllFolders { get; set; } = new();

    [JsonIgnore]
    public Encoding? ProjectEncoding { get; set; }
}

public class Step7ProjectV5 : Project
{
    [JsonIgnore]
    public List<S7ProgrammFolder> S7ProgrammFolders { get; set; } = new();
}

public static class Projects
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Reads the JSON project description in the file. Source file names are taken relative to the
    /// file's folder, and deleted blocks are left out unless showDeleted.
    /// </summary>
    public static Project LoadProject(string file, bool showDeleted)
    {
        var project = JsonSerializer.Deserialize<Step7ProjectV5>(File.ReadAllText(file), Options)
            ?? throw new InvalidDataException("Empty project description: " + file);
        var folder = Path.GetDirectoryName(Path.GetFullPath(file)) ?? ".";

        void Link(ProjectFolder parent)
        {
            foreach (var sub in parent.SubItems)
            {
                sub.Parent = parent;
                project.AllFolders.Add(sub);
                Link(sub);
            }
        }
        Link(project.ProjectStructure);

        project.S7ProgrammFolders = project.AllFolders.OfType<S7ProgrammFolder>().ToList();
        foreach (var program in project.S7ProgrammFolders)
        {
            if (!showDeleted)
                program.BlocksOfflineFolder?.Blocks.RemoveAll(b => b.Deleted);
            foreach (var source in program.SourceFolder?.Sources ?? new())
                source.Filename = Path.Combine(folder, source.Filename);
        }
        return project;
    }
}
