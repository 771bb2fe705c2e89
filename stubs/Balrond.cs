// Stand-in for Balrond Absolute Overhaul's food and alchemy catalogs, which the plug-in reads by
// reflection: static collections that the host fills.
using System.Collections.Generic;

namespace Balrond.Crafting {
 public sealed class FoodEntry{public string PrefabId;}
 public static class FoodBalanceCatalog{public static readonly List<FoodEntry> FinishedFoods=new List<FoodEntry>(),RawEdibleFoods=new List<FoodEntry>(),SpecialConsumables=new List<FoodEntry>();public static readonly List<string> NonEdibleRawIngredients=new List<string>();}
}
namespace Balrond.Alchemy {
 public sealed class AlchemyDefinition{public string PrefabId;}
 public static class AlchemyGeneratedPrefabCatalog{public static readonly List<AlchemyDefinition> DefinitionsInternal=new List<AlchemyDefinition>();}
}
