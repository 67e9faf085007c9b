// Stand-in for Valheim's characters, their drops, status effects and equipment visuals: a character holds
// its status effects (SEMan), and VisEquipment shows the worn helmet and the body's skin colour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }

    public Faction m_faction;
    public HitData.DamageModifiers m_damageModifiers;
    protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
    }

    public virtual bool IsPlayer() => false;

    public SEMan GetSEMan() => m_seman;
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public override bool IsPlayer() => true;
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new();

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public string m_tooltip = string.Empty;
    public Sprite m_icon;
    public float m_ttl;
    public string m_category = string.Empty;
    public float m_cooldown;
    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public float GetRemaningTime() => m_ttl - m_time;

    internal bool Tick(float dt) => m_ttl > 0f && (m_time += dt) >= m_ttl;
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public List<HitData.DamageModPair> m_mods = new();
}

public class SE_Puke : SE_Stats
{
}

public class SEMan
{
    private readonly Character _character;
    private readonly List<StatusEffect> _effects = new();

    public SEMan(Character character)
    {
        _character = character;
    }

    // The effect is looked up in the game's ObjectDB by its name hash.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        StatusEffect effect = ObjectDB.instance.GetStatusEffect(nameHash);
        return effect == null ? null : AddStatusEffect(effect, resetTime);
    }

    public StatusEffect AddStatusEffect(StatusEffect effect, bool resetTime = false)
    {
        StatusEffect active = GetStatusEffect(effect.NameHash());
        if (active != null)
        {
            if (resetTime)
            {
                active.ResetTime();
            }
            return active;
        }
        StatusEffect copy = UnityEngine.Object.Instantiate(effect);
        copy.name = effect.name;
        _effects.Add(copy);
        copy.Setup(_character);
        return copy;
    }

    public StatusEffect GetStatusEffect(int nameHash) => _effects.FirstOrDefault(effect => effect.NameHash() == nameHash);

    // Time passes: effects whose time is up end.
    public void Update(float dt) => _effects.RemoveAll(effect => effect.Tick(dt));
}

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public SkinnedMeshRenderer m_bodyModel;
    public Color m_skinColor = Color.white;
    private string m_helmetItem = string.Empty;
    private int m_currentHelmetItemHash;
    private GameObject m_helmetItemInstance;

    public void SetHelmetItem(string name) => m_helmetItem = name ?? string.Empty;

    // Shows the helmet item that is worn (an instance of its prefab) and sets the body's skin colour.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        int hash = m_helmetItem.Length == 0 ? 0 : m_helmetItem.GetStableHashCode();
        if (hash != m_currentHelmetItemHash)
        {
            Destroy(m_helmetItemInstance);
            m_currentHelmetItemHash = hash;
            GameObject prefab = hash == 0 ? null : ObjectDB.instance.GetItemPrefab(m_helmetItem);
            m_helmetItemInstance = prefab == null ? null : Instantiate(prefab, transform, false);
        }
        if (m_bodyModel != null)
        {
            m_bodyModel.material.SetColor("_SkinColor", m_skinColor);
        }
    }
}
