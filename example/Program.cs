// Does what the game does to run mods: loads each mod folder named on the command line (default:
// renrimex.patches) from the game folder, in order (its assemblies, then its Dec XML and PostLoad),
// opens the main menu and runs a few frames. What the mod logs shows on the console.
using System.Reflection;
using Ascent.Engine;
using Ascent.UI;
using Godot;

var game = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameFolder").Value;
ProjectSettings.ResRoot = game;
ProjectSettings.UserRoot = Directory.CreateTempSubdirectory("godot-user").FullName;
ModManager.ModFolderPath = game;
var tree = new SceneTree();
Engine.MainLoop = tree;

ModManager.LoadMods(args.Length > 0 ? args : ["renrimex.patches"]);
MainMenu.IsOpen = true;
for (int frame = 0; frame < 3; frame++)
    tree.Step();
