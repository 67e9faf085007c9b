// Stand-in for Valheim's item, damage, recipe and building-piece types: the fields the mod and Jotunn use.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_variant;

        public Sprite GetIcon() => m_shared.m_icons[m_variant];

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public Sprite[] m_icons = new Sprite[0];
            public int m_variants;
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
            public float m_armor;
            public float m_movementModifier;
            public float m_heatResistanceModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new();
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
            public StatusEffect m_consumeStatusEffect;
            public Material m_armorMaterial;
            public PieceTable m_buildPieces;
        }
    }
}

public class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    [Serializable]
    public struct DamageModifiers
    {
        /// <summary>
        /// Only the spirit modifier is kept here. Valheim's DamageModifiers has one field for each
        /// damage type.
        /// </summary>
        public DamageModifier m_spirit;
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}

[Serializable]
public class Attack
{
    public float m_attackStamina = 20f;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}
