// Stand-in for the Valheim game itself: the game's own content that the mod reads by name, in its plainest
// form (a small table, not a model of the game), and the game's start: the main menu, then a world.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StandInGame
{
    private static readonly string[] PlainItems =
    {
        "FlametalNew", "AskHide", "CharredBone", "Eitr", "YmirRemains", "ElderBark", "Silver", "AncientSeed",
        "MushroomYellow", "WolfPelt", "Bloodbag", "Thunderstone", "Crystal", "SurtlingCore", "Iron", "IronScrap",
        "BlackMetal", "BlackMetalScrap", "Obsidian", "Coal", "Coins", "Thistle", "GreydwarfEye", "TrophyFrostTroll",
        "Honey", "TrophyGreydwarfShaman", "Entrails", "Guck", "RoyalJelly", "Bilebag", "SwordCheat", "DeerHide",
        "LoxPelt", "Feathers", "LeatherScraps", "FineWood", "TrophyWolf", "Wood", "Stone"
    };
    private static readonly string[] AttackItems =
    {
        "draugr_sword", "draugr_bow", "draugr_axe", "skeleton_bow", "skeleton_mace", "skeleton_sword",
        "skeleton_sword2", "skeleton_bow2", "imp_fireball_attack", "Ghost_attack", "gd_king_shoot",
        "Greydwarf_shaman_attack", "GoblinKing_Beam", "GoblinShaman_attack_fireball"
    };
    private static readonly string[] Shields =
    {
        "ShieldBanded", "ShieldWood", "ShieldBlackmetal", "ShieldBlackmetalTower", "ShieldFlametal", "ShieldFlametalTower"
    };
    private static readonly (string Item, string Station, int Level, string Cost)[] Recipes =
    {
        ("HelmetMage_Ashlands", "forge", 2, "AskHide:8,Eitr:10"),
        ("ArmorMageChest_Ashlands", "forge", 2, "AskHide:10,Eitr:15"),
        ("ArmorMageLegs_Ashlands", "forge", 2, "AskHide:10,Eitr:15"),
        ("CapeLox", "piece_workbench", 3, "LoxPelt:6,Silver:4"),
        ("CapeAsh", "forge", 2, "AskHide:6,FlametalNew:4"),
        ("CapeDeerHide", "piece_workbench", 1, "DeerHide:4,LeatherScraps:2"),
        ("CapeFeather", "piece_workbench", 4, "Feathers:10,Eitr:5"),
        ("MeadBaseTasty", "piece_cauldron", 1, "Honey:10,Guck:1")
    };
    private static readonly (string Name, Character.Faction Faction)[] Creatures =
    {
        ("Draugr", Character.Faction.Undead), ("Draugr_Ranged", Character.Faction.Undead),
        ("Draugr_Elite", Character.Faction.Undead), ("Tick", Character.Faction.MistlandsMonsters),
        ("Seeker", Character.Faction.MistlandsMonsters), ("SeekerBrute", Character.Faction.MistlandsMonsters),
        ("SeekerQueen", Character.Faction.Boss), ("Gjall", Character.Faction.MistlandsMonsters),
        ("Dverger", Character.Faction.Dverger), ("DvergerMage", Character.Faction.Dverger),
        ("DvergerMageIce", Character.Faction.Dverger), ("DvergerMageSupport", Character.Faction.Dverger),
        ("DvergerMageFire", Character.Faction.Dverger)
    };

    private static readonly List<GameObject> Prefabs = new();
    private static GameObject _content, _menu;
    private static ObjectDB _objectDB;
    private static PieceTable _hammer;

    // The main menu: its ZNetScene and ObjectDB wake, and the ObjectDB is set up from the game's.
    public static void StartMainMenu()
    {
        if (_content == null)
        {
            BuildContent();
        }
        _menu = WakeScene("_Menu", false);
        _menu.GetComponent<ObjectDB>().CopyOtherDB(_objectDB);
    }

    // A world: the menu goes, and the game's ZNetScene and ObjectDB wake again with the game's content.
    public static void LoadWorld()
    {
        Object.Destroy(_menu);
        WakeScene("_GameMain", true);
    }

    private static GameObject WakeScene(string name, bool withContent)
    {
        var scene = new GameObject(name);
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(Prefabs);
        ObjectDB database = scene.AddComponent<ObjectDB>();
        if (withContent)
        {
            database.m_items = new List<GameObject>(_objectDB.m_items);
            database.m_recipes = new List<Recipe>(_objectDB.m_recipes);
            database.m_StatusEffects = new List<StatusEffect>(_objectDB.m_StatusEffects);
        }
        scene.SetActive(true);
        return scene;
    }

    private static void BuildContent()
    {
        _content = new GameObject("_GameContent");
        _content.SetActive(false);
        _objectDB = _content.AddComponent<ObjectDB>();
        _hammer = Prefab("_HammerPieceTable").AddComponent<PieceTable>();

        foreach (string name in PlainItems)
        {
            AddItem(name);
        }
        AddItem("Hammer").m_itemData.m_shared.m_buildPieces = _hammer;
        foreach (string name in AttackItems)
        {
            AddItem(name).m_itemData.m_shared.m_damages.m_blunt = 20f;
        }
        foreach (string name in Recipes.Select(recipe => recipe.Item).Where(name => name != "MeadBaseTasty"))
        {
            Show(AddItem(name).gameObject, "Custom/Creature", name + "_mat");
        }
        ArmorMaterial("ArmorMageChest_Ashlands", "_ChestTex");
        ArmorMaterial("ArmorMageLegs_Ashlands", "_LegsTex");
        foreach (string name in Shields)
        {
            Show(AddItem(name).gameObject, "Custom/Piece", name + "_mat");
        }

        ItemDrop tasty = AddItem("MeadTasty");
        Show(tasty.gameObject, "Standard", "mead_mat");
        var tastyEffect = Effect<SE_Stats>("Potion_tasty", 600f);
        tastyEffect.m_staminaRegenMultiplier = 1.5f;
        tastyEffect.m_category = "mead";
        tasty.m_itemData.m_shared.m_consumeStatusEffect = tastyEffect;
        ItemDrop tastyBase = AddItem("MeadBaseTasty");
        Show(tastyBase.gameObject, "Standard", "meadbase_mat");
        AddItem("Pukeberries").m_itemData.m_shared.m_consumeStatusEffect = Effect<SE_Puke>("Puke", 15f);
        Effect<StatusEffect>("Spirit", 3f);

        foreach (string station in Recipes.Select(recipe => recipe.Station).Distinct())
        {
            AddPiece(station, "Wood:10").gameObject.AddComponent<CraftingStation>();
        }
        foreach ((string item, string station, int level, string cost) in Recipes)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item;
            recipe.m_item = Find(item).GetComponent<ItemDrop>();
            recipe.m_craftingStation = Find(station).GetComponent<CraftingStation>();
            recipe.m_repairStation = recipe.m_craftingStation;
            recipe.m_minStationLevel = level;
            recipe.m_resources = Requirements(cost);
            _objectDB.m_recipes.Add(recipe);
        }

        AddPiece("smelter").gameObject.AddComponent<Smelter>().m_conversion.Add(Conversion("IronScrap", "Iron"));
        AddPiece("blastfurnace").gameObject.AddComponent<Smelter>().m_conversion.Add(Conversion("BlackMetalScrap", "BlackMetal"));
        foreach (string name in new[] { "charcoal_kiln", "piece_spinningwheel", "eitrrefinery", "windmill" })
        {
            AddPiece(name).gameObject.AddComponent<Smelter>();
        }
        AddPiece("piece_sapcollector").gameObject.AddComponent<SapCollector>();
        AddPiece("portal_wood", "FineWood:20,GreydwarfEye:10,SurtlingCore:2");
        AddPiece("portal_stone", "Obsidian:20,Thunderstone:4,Eitr:10");
        AddPiece("fermenter").gameObject.AddComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion
        {
            m_from = tastyBase, m_to = tasty, m_producedItems = 6
        });
        Piece fire = AddPiece("fire_pit");
        fire.gameObject.AddComponent<ZNetView>();
        fire.gameObject.AddComponent<Fireplace>();
        Piece banner = AddPiece("piece_banner01", "FineWood:2,LeatherScraps:2");
        Show(banner.gameObject, "Standard", "Banner_cloth");
        Renderer bannerRenderer = banner.GetComponent<Renderer>();
        bannerRenderer.sharedMaterials = new[] { bannerRenderer.sharedMaterial, new Material(Shader.Find("Standard")) { name = "BannerPole_wood" } };

        foreach ((string name, Character.Faction faction) in Creatures)
        {
            GameObject creature = Prefab(name);
            creature.AddComponent<Humanoid>().m_faction = faction;
            creature.AddComponent<CharacterDrop>();
        }
        GameObject player = Prefab("Player");
        player.AddComponent<Player>().m_faction = Character.Faction.Players;
        var body = new GameObject("body");
        body.transform.SetParent(player.transform, false);
        var skin = body.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMaterial = new Material(Shader.Find("Custom/Player")) { name = "PlayerSkin" };
        skin.sharedMesh = BodyMesh();
        var visuals = player.AddComponent<VisEquipment>();
        visuals.m_isPlayer = true;
        visuals.m_bodyModel = skin;
        visuals.m_skinColor = new Color(0.93f, 0.76f, 0.65f);
        skin.sharedMaterial.SetColor("_SkinColor", visuals.m_skinColor);
    }

    private static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(_content.transform, false);
        if (!name.StartsWith("_"))
        {
            Prefabs.Add(prefab);
        }
        return prefab;
    }

    private static GameObject Find(string name) => Prefabs.First(prefab => prefab.name == name);

    private static ItemDrop AddItem(string name)
    {
        ItemDrop drop = Prefab(name).AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_icons = new[] { Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f)) };
        shared.m_icons[0].name = name;
        shared.m_variants = 1;
        _objectDB.m_items.Add(drop.gameObject);
        return drop;
    }

    private static Piece AddPiece(string name, string cost = "Stone:1")
    {
        Piece piece = Prefab(name).AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_resources = Requirements(cost);
        _hammer.m_pieces.Add(piece.gameObject);
        return piece;
    }

    private static Piece.Requirement[] Requirements(string cost) => cost.Split(',').Select(part => part.Split(':'))
        .Select(part => new Piece.Requirement { m_resItem = Find(part[0]).GetComponent<ItemDrop>(), m_amount = int.Parse(part[1]) })
        .ToArray();

    private static Smelter.ItemConversion Conversion(string from, string to) => new Smelter.ItemConversion
    {
        m_from = Find(from).GetComponent<ItemDrop>(), m_to = Find(to).GetComponent<ItemDrop>()
    };

    private static T Effect<T>(string name, float ttl) where T : StatusEffect
    {
        T effect = ScriptableObject.CreateInstance<T>();
        effect.name = name;
        effect.m_name = "$se_" + name.ToLowerInvariant();
        effect.m_ttl = ttl;
        _objectDB.m_StatusEffects.Add(effect);
        return effect;
    }

    private static void Show(GameObject prefab, string shader, string materialName)
    {
        prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader)) { name = materialName };
    }

    private static void ArmorMaterial(string item, string textureProperty)
    {
        var material = new Material(Shader.Find("Custom/Player")) { name = item + "_armor" };
        material.SetTexture(textureProperty, new Texture2D(4, 4) { name = item + textureProperty });
        Find(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial = material;
    }

    // The body mesh with the stock iris layout: two quads of iris texture, 8 vertices and 12 indices.
    private static Mesh BodyMesh()
    {
        var vertices = new Vector3[8];
        var uv = new Vector2[8];
        var normals = new Vector3[8];
        for (int index = 0; index < 8; index++)
        {
            vertices[index] = new Vector3(index < 4 ? -0.03f : 0.03f, 1.7f + index % 2 * 0.01f, 0.1f + index / 2 % 2 * 0.01f);
            uv[index] = new Vector2(0.47f + index % 2 * 0.02f, 0.905f + index / 2 % 2 * 0.01f);
            normals[index] = new Vector3(0f, 0f, 1f);
        }
        return new Mesh
        {
            name = "body", vertices = vertices, normals = normals, uv = uv, boneWeights = new BoneWeight[8],
            triangles = new[] { 0, 1, 3, 0, 3, 2, 4, 5, 7, 4, 7, 6 }
        };
    }
}
