using Jotunn.Configs;
using UnityEngine;

namespace NewFactionGearMod
{
    /// <summary>
    /// Gives the faction meads and their bases their own icons and a
    /// Mealumba or Rolumba tint on copies of their materials.
    /// </summary>
    internal static class MeadAppearance
    {
        private static readonly Color MealumbaColor = new Color(0.45f, 0.62f, 0.18f, 1f);
        private static readonly Color RolumbaColor = new Color(0.86f, 0.36f, 0.08f, 1f);

        internal static void Apply(GameObject meadPrefab, GameObject basePrefab,
            ItemConfig baseConfig, bool fireResistance)
        {
            Sprite meadIcon = GearRegistrar.LoadSprite("Meads", meadPrefab.name + "_Icon.png");
            if (meadIcon != null)
            {
                meadPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { meadIcon };
            }
            Sprite baseIcon = GearRegistrar.LoadSprite("Meads", basePrefab.name + "_Icon.png");
            if (baseIcon != null)
            {
                baseConfig.Icon = baseIcon;
            }

            Color tint = fireResistance ? RolumbaColor : MealumbaColor;
            Tint(meadPrefab, tint);
            Tint(basePrefab, tint);
        }

        private static void Tint(GameObject prefab, Color tint)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.materials;
                foreach (Material material in materials)
                {
                    if (material != null)
                    {
                        material.color = tint;
                    }
                }
                renderer.materials = materials;
            }
        }
    }
}
