// Stand-in for Valheim's production stations, fireplaces and their network data (ZNetView, ZDO).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
}

public class Smelter : MonoBehaviour
{
    public float m_secPerProduct = 10f;
    public int m_fuelPerProduct = 1;
    public List<ItemConversion> m_conversion = new();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class SapCollector : MonoBehaviour
{
    public float m_secPerUnit = 10f;
    public int m_maxLevel = 10;
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // One update of a burning fire: it burns a unit of the fuel kept in its ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFireplace()
    {
        if (m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            // Each call here burns exactly one unit, whereas Valheim's fireplace burns fuel
            // according to the time elapsed since its last update.
            zdo.Set("fuel", Math.Max(0f, zdo.GetFloat("fuel") - 1f));
        }
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    private readonly Dictionary<string, float> _floats = new();

    public void Set(string name, float value) => _floats[name] = value;

    public float GetFloat(string name, float defaultValue = 0f) => _floats.TryGetValue(name, out float value) ? value : defaultValue;
}
