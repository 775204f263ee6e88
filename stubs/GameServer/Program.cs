/*
 * Stand-in for the game server, which this machine lacks: packs stubs/media into
 * stubs/out/Media.pk2 with the world's version, loads it and serves the world of the given file.
 */
using GameServer;
using Legacy_Clientless.GameData;

var worldPath = Path.GetFullPath(args.Length > 0 ? args[0] : "stubs/world.json");
var world = World.Load(worldPath);
var stubs = Path.GetDirectoryName(worldPath)!;
var mediaPk2 = Path.Combine(stubs, "out", "Media.pk2");
Pk2Packer.Pack(Path.Combine(stubs, "media"), world.Version, mediaPk2);
Console.WriteLine("Packed " + mediaPk2);
var gameData = new GameReferenceManager();
gameData.Load(mediaPk2, (message, percent) => Console.WriteLine($"PK2 {percent}%: {message}"));
Console.WriteLine($"Items={gameData.ItemData.Count}, MagicOpts={gameData.MagicOptionData.Count}, Characters={gameData.CharacterData.Count}");
var server = new StandInServer(world, gameData);
server.Start();
await Task.Delay(Timeout.Infinite);
