// The host's part, which BepInEx and the game do in a player's game: load the plug-ins (Jotunn, then the
// mod), start the stand-in game (the main menu, then a world) and print what the mod added to it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

string configPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
Chainloader.Start(configPath, typeof(Jotunn.Main).Assembly, Assembly.Load("NewFactionGearMod"));
StandInGame.StartMainMenu();
StandInGame.LoadWorld();

ObjectDB database = ObjectDB.instance;
GameObject hammer = database.GetItemPrefab("Hammer");
Fermenter fermenter = ZNetScene.instance.m_prefabs.First(prefab => prefab.name == "fermenter").GetComponent<Fermenter>();
Console.WriteLine("World ObjectDB: {0} items, {1} recipes, {2} status effects.",
    database.m_items.Count, database.m_recipes.Count, database.m_StatusEffects.Count);
Console.WriteLine("Hammer: {0} pieces. Fermenter: {1} conversions.",
    hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Count, fermenter.m_conversion.Count);
Console.WriteLine("Config file: " + Chainloader.PluginInfos["com.newfactiongear.mod"].Config.ConfigFilePath);
