// Stand-in for Jotunn's configs (Jotunn.Configs): how an item, piece, requirement or fermenter conversion is
// described before Jotunn adds it to the game.
using System.Linq;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = true)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        // The game's requirements: each named item resolved to a game or custom item; a name that is no item
        // is logged and left out.
        internal static Piece.Requirement[] Resolve(RequirementConfig[] requirements, string owner)
        {
            return requirements.Select(requirement =>
            {
                ItemDrop item = Managers.PrefabManager.Instance.GetPrefab(requirement.Item)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    Main.Log.LogWarning("Requirement '" + requirement.Item + "' of '" + owner + "' is not an item; it was left out.");
                    return null;
                }
                return new Piece.Requirement
                {
                    m_resItem = item, m_amount = requirement.Amount,
                    m_amountPerLevel = requirement.AmountPerLevel, m_recover = requirement.Recover
                };
            }).Where(requirement => requirement != null).ToArray();
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(string item, int amount, int amountPerLevel = 0)
        {
            Requirements = Requirements.Append(new RequirementConfig(item, amount, amountPerLevel)).ToArray();
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string PieceTable { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class FermenterConversionConfig
    {
        public string Station { get; set; } = "fermenter";
        public string FromItem { get; set; }
        public string ToItem { get; set; }
        public int ProducedItems { get; set; } = 4;
    }
}
