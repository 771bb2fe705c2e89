using System.Collections.Generic;
using UnityEngine;

namespace MelraTro {
 /// <summary>
 /// Catalog.json beside the DLL: item tiers, the equipment that may replace an offer (with the
 /// reward data name it gets), and the native offer ids with the prefab each one gives.
 /// </summary>
 internal sealed class Catalog{public string Version;public Dictionary<string,float> Tiers=new Dictionary<string,float>();public Dictionary<string,Equipment> Equipment=new Dictionary<string,Equipment>();public Dictionary<string,string> NativeOffers=new Dictionary<string,string>();}
 internal sealed class Equipment{public string Reward;}
 internal sealed class LootCandidate{public string Id,Category;public float Tier;public GameObject Prefab;}
}
