// Does what the game does to run mods: loads each mod folder named on the command line (default:
// renrimex.patches) from the game folder, in order (its assemblies, then its Dec XML and PostLoad),
// opens the main menu and runs a few frames. Then it plays a little: opens a small world, saves it,
// loads it back and walks a colonist across it. What the mod logs shows on the console.
using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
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

MainMenu.IsOpen = false;
var map = new Map(new Vector3I(16, 1, 16));
new World(map).Open();
var rock = new StaticEntityDec { DecName = "Rock", label = "rock", IsNavigationObstacle = true };
foreach (var (x, z) in new[] { (3, 3), (9, 4), (12, 12) })
    map.Spawn(new StaticEntity(rock), new Vector3I(x, 0, z));
map.Spawn(new Human(new AgentDec { DecName = "Colonist", label = "Ada" }, new FactionDec { DecName = "Colony" }), Vector3I.Zero);
SaveMenu.StartSaveToFile("example");
tree.Step();
var colonist = SaveMenu.Saves["example"].Read().HomeMap.GetSpawnedEntities<Human>().Single();
colonist.Tasks.Enqueue(new TaskMove(colonist, new Vector3(15, 0, 15), new WalkType(), false));
for (int frame = 0; frame < 3; frame++)
    tree.Step();
GD.Print($"example: the colonist stands at {colonist.PositionWorld}");
