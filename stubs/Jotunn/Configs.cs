// Stand-in for Jotunn's ItemConfig and RequirementConfig (Jotunn.dll, Jotunn.Configs): plain settings holders.
// CustomItem applies Name and Description; the rest is kept as given.

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>One ingredient of an item's recipe; the plug-ins only pass empty arrays of these.</summary>
    public class RequirementConfig
    {
    }
}
