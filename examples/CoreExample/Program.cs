// Loads an installer project and stages it: the folder that the engine's /content= installs.
using ZALVETIA.Installer.Core.Packaging;
using ZALVETIA.Installer.Core.Services;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: CoreExample.exe PROJECT.json OUTPUT_FOLDER");
    return 2;
}

var project = ProjectStore.Load(args[0]);
var staged = ManifestBuilder.BuildStaging(project, Path.GetFullPath(args[1]));
foreach (var line in staged.Log)
{
    Console.WriteLine(line);
}

Console.WriteLine("Output file name: " + ManifestBuilder.ExpandOutputFileName(project));
Console.WriteLine("Staged package: " + staged.StagingDirectory);
return 0;
