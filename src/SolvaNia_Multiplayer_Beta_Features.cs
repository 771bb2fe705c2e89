/*
 * Adds two seeded bonuses to unclaimed cargo crates and coin traders in Valheim, plus a
 * chat-driven bug-report log. A one-second coroutine rebuilds an item catalog from the live
 * ObjectDB and recipes, then works through crates queued by Container patches and may add one
 * extra item to each. Harmony prefixes on ZDO setters and on an optional resolved-data writer can
 * rebind a native trader offer to different gear, and they record the choice in the trader's ZDO.
 * Every roll comes from a hash of the ZDO id, so repeating a roll for the same object gives the
 * same result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace MelraTro {
 [BepInPlugin(Id,"SolvaNia Multiplayer Beta Features","7.1.3")][BepInDependency("balrond.astafaraios.BalrondAbsoluteOverhaul",BepInDependency.DependencyFlags.HardDependency)][BepInDependency("expand_world_prefabs",BepInDependency.DependencyFlags.SoftDependency)][BepInDependency("com.jotunn.jotunn",BepInDependency.DependencyFlags.HardDependency)][BepInDependency("com.ValheimModding.NewtonsoftJsonDetector",BepInDependency.DependencyFlags.HardDependency)][NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,VersionStrictness.Patch)]
 public sealed class Plugin:BaseUnityPlugin{public const string Id="local.solvania.betafeatures";internal static Plugin Self;internal static BepInEx.Logging.ManualLogSource Log;internal static Catalog Data;Harmony harmony;
 /// <summary>
 /// Items maps a prefab name to its loot entry and is rebuilt by EnsureCatalog. Pending maps each
 /// queued container to the Time.time after which it is dropped. Craftable holds the output name of
 /// every enabled recipe.
 /// </summary>
 internal static readonly Dictionary<string,LootCandidate> Items=new Dictionary<string,LootCandidate>();internal static readonly Dictionary<Container,float> Pending=new Dictionary<Container,float>();internal static readonly HashSet<string> Craftable=new HashSet<string>();
 /// <summary>
 /// Hashes caches Key results. NativeFlags holds hashed "&lt;offer&gt;CoinTrader" int keys, which
 /// ObserveInt watches. The last three collections and ReportLock back the bug-report rate limits.
 /// </summary>
 internal static readonly Dictionary<string,int> Hashes=new Dictionary<string,int>();static readonly HashSet<int> NativeFlags=new HashSet<int>();static readonly Dictionary<long,DateTimeOffset> LastReport=new Dictionary<long,DateTimeOffset>();static readonly Dictionary<long,string> LastText=new Dictionary<long,string>();static readonly Queue<DateTimeOffset> GlobalReports=new Queue<DateTimeOffset>();static readonly object ReportLock=new object();
 /// <summary>
 /// catalogDb and catalogCount let EnsureCatalog tell when the ObjectDB has changed. queueCursor
 /// rotates the crate scan. writing is per thread, so a ZDO.Set issued inside ObserveString is not
 /// observed a second time.
 /// </summary>
 static ObjectDB catalogDb;static int catalogCount,queueCursor;[ThreadStatic]static bool writing;static ZRoutedRpc registeredRpc;static TimeZoneInfo reportZone;
 /// <summary>
 /// Reads a field by reflection. Passing a Type reads a static field; passing any other object
 /// reads that instance's field. Returns null when the object or field is missing.
 /// </summary>
 static object Read(object o,string name){if(o==null)return null;Type t=o as Type??o.GetType();FieldInfo f=t.GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);return f!=null?f.GetValue(o is Type?null:o):null;}
 /// <summary>
 /// Gathers prefab names from another mod's static collection into owned. Elements are strings when
 /// rawStrings is set; otherwise each element's PrefabId field is read. If the type or field is
 /// absent, nothing is added.
 /// </summary>
 static void AddOwned(HashSet<string> owned,string type,string field,bool rawStrings=false){Type t=AccessTools.TypeByName(type);IEnumerable e=Read(t,field) as IEnumerable;if(e==null)return;foreach(object item in e){string id=rawStrings?item as string:Read(item,"PrefabId") as string;if(!string.IsNullOrEmpty(id))owned.Add(id);}}
 internal static void EnsureCatalog(){
  // Skips the rebuild unless the ObjectDB instance changed, its item count changed, or the catalog
  // is still empty.
  if(!ObjectDB.instance||!ZNetScene.instance)return;if(catalogDb==ObjectDB.instance&&catalogCount==ObjectDB.instance.m_items.Count&&Items.Count>0)return;
  catalogDb=ObjectDB.instance;catalogCount=ObjectDB.instance.m_items.Count;Items.Clear();Craftable.Clear();
  // Both collections are copies, so tier propagation and ownership additions never change the
  // loaded Catalog.
  Dictionary<string,float> tiers=new Dictionary<string,float>(Data.Tiers);HashSet<string> owned=new HashSet<string>(Data.Equipment.Keys);
  AddOwned(owned,"Balrond.Crafting.FoodBalanceCatalog","FinishedFoods");AddOwned(owned,"Balrond.Crafting.FoodBalanceCatalog","RawEdibleFoods");AddOwned(owned,"Balrond.Crafting.FoodBalanceCatalog","SpecialConsumables");AddOwned(owned,"Balrond.Crafting.FoodBalanceCatalog","NonEdibleRawIngredients",true);AddOwned(owned,"Balrond.Alchemy.AlchemyGeneratedPrefabCatalog","DefinitionsInternal");
  HashSet<string> recipeMaterials=new HashSet<string>();HashSet<string> ores=new HashSet<string>();
  // Recipes that are disabled or have no output are skipped entirely. Their ingredients therefore
  // do not count as recipe materials.
  foreach(Recipe r in ObjectDB.instance.m_recipes){if(!r||!r.m_enabled||!r.m_item)continue;Craftable.Add(r.m_item.name);foreach(Piece.Requirement req in r.m_resources??new Piece.Requirement[0])if(req.m_resItem)recipeMaterials.Add(req.m_resItem.name);}
  List<Smelter.ItemConversion> conversions=new List<Smelter.ItemConversion>();
  // Collects every smelter conversion from the scene prefabs. Both sides of a conversion are
  // marked as ore forms, and a pair is added to owned when either name carries the _bal suffix or
  // the BAO_ prefix.
  foreach(GameObject prefab in ZNetScene.instance.m_prefabs){if(!prefab)continue;Smelter smelter=prefab.GetComponent<Smelter>();if(smelter)foreach(Smelter.ItemConversion conversion in smelter.m_conversion){if(!conversion.m_from||!conversion.m_to)continue;conversions.Add(conversion);ores.Add(conversion.m_from.name);ores.Add(conversion.m_to.name);string fromName=conversion.m_from.name;string toName=conversion.m_to.name;if(fromName.EndsWith("_bal",StringComparison.Ordinal)||fromName.StartsWith("BAO_",StringComparison.Ordinal)||toName.EndsWith("_bal",StringComparison.Ordinal)||toName.StartsWith("BAO_",StringComparison.Ordinal)){owned.Add(fromName);owned.Add(toName);}}}
  // Pushes tiers down from outputs to their inputs for at most 16 passes. An ingredient takes the
  // lowest tier among the known, non-negative outputs it feeds. For example, an item used in a
  // tier 4 recipe and a tier 2 recipe ends at 2. An existing tier is only ever lowered.
  for(int pass=0;pass<16;pass++){bool changed=false;foreach(Recipe r in ObjectDB.instance.m_recipes){float output;if(!r||!r.m_item||!tiers.TryGetValue(r.m_item.name,out output)||output<0)continue;foreach(Piece.Requirement req in r.m_resources??new Piece.Requirement[0]){if(!req.m_resItem)continue;float current;if(!tiers.TryGetValue(req.m_resItem.name,out current)||output<current){tiers[req.m_resItem.name]=output;changed=true;}}}
   // A smelter's raw input inherits its product's tier when that tier is lower or the input has
   // none. Recipe and smelter updates alternate in each pass, so a chain like ore to ingot to gear
   // settles over successive passes.
   foreach(Smelter.ItemConversion conversion in conversions){float ore,ingot;if(!tiers.TryGetValue(conversion.m_to.name,out ingot)||ingot<0)continue;if(!tiers.TryGetValue(conversion.m_from.name,out ore)||ingot<ore){tiers[conversion.m_from.name]=ingot;changed=true;}}
   // Stops early once a pass changes nothing. Chains longer than 16 steps may be left partly
   // unassigned.
   if(!changed)break;}
  // Only items owned by the supported set are cataloged, and they must stack at least one and not
  // be trophies. Substring exclusions on the lowercase name drop names containing words such as
  // key or bundle.
  foreach(GameObject prefab in ObjectDB.instance.m_items){if(!prefab)continue;ItemDrop drop=prefab.GetComponent<ItemDrop>();if(!drop)continue;string id=prefab.name;ItemDrop.ItemData.SharedData shared=drop.m_itemData.m_shared;bool supported=owned.Contains(id)||id.EndsWith("_bal",StringComparison.Ordinal)||id.StartsWith("BAO_",StringComparison.Ordinal);if(!supported||shared.m_maxStackSize<1||shared.m_itemType.ToString()=="Trophy")continue;string lower=id.ToLowerInvariant();if(lower.Contains("upgrader")||lower.Contains("key")||lower.Contains("trophy")||lower.Contains("bundle")||lower.Contains("whistle")||lower.Contains("attack"))continue;
   // The first matching branch below wins, so an ore-like name that also contains potion is filed
   // as ore-or-ingot.
   string category=null;
   // Equipment has to pass all four tests at once: gear type, craftable, listed in Data.Equipment,
   // and using durability. Gear that fails any of them falls through to the later checks.
   if(Gear(shared)&&Craftable.Contains(id)&&Data.Equipment.ContainsKey(id)&&shared.m_useDurability)category="equipment";
   else if(ores.Contains(id)||lower.Contains("ore_")||lower.EndsWith("ore",StringComparison.Ordinal)||lower.Contains("scrap_")||lower.EndsWith("scrap",StringComparison.Ordinal))category="ore-or-ingot";
   else if(lower.Contains("spice"))category="spice";
   else if(lower.Contains("mead")||lower.Contains("potion")||lower.Contains("tonic")||id.StartsWith("BAO_Alchemy",StringComparison.Ordinal)||(shared.m_consumeStatusEffect&&shared.m_itemType.ToString()=="Consumable"))category="potion-mead-alchemy";
   else if(shared.m_itemType.ToString()=="Consumable"&&(shared.m_food>0||shared.m_foodStamina>0||shared.m_foodEitr>0))category="food";
   else if(recipeMaterials.Contains(id)||owned.Contains(id))category="ingredient-material";
   // Items whose tier never resolved get -1. That marks the tier as unknown, and rolls treat
   // unknown-tier items as Mountain-level or higher.
   if(category==null)continue;float tier;if(!tiers.TryGetValue(id,out tier))tier=-1;Items[id]=new LootCandidate{Id=id,Category=category,Tier=tier,Prefab=prefab};}
  // The reports are rewritten each time the catalog is rebuilt.
  string report=Path.Combine(Paths.BepInExRootPath,"BetaReports");Directory.CreateDirectory(report);
  var pools=Items.Values.OrderBy(x=>x.Id,StringComparer.Ordinal).Select(x=>new{prefab=x.Id,category=x.Category,tier=x.Tier,unknown_minimum_biome="Mountain",registered=true,craftable=Craftable.Contains(x.Id),smelter_form=ores.Contains(x.Id)}).ToArray();
  File.WriteAllText(Path.Combine(report,"Registered_BAO_Beta_Pools.json"),JsonConvert.SerializeObject(pools,Newtonsoft.Json.Formatting.Indented),new UTF8Encoding(false));
  // Distinct works here because anonymous types compare by their property values, so duplicate
  // conversions across smelters collapse into one entry.
  var pairs=conversions.Where(x=>Items.ContainsKey(x.m_from.name)||Items.ContainsKey(x.m_to.name)).Select(x=>new{raw=x.m_from.name,processed=x.m_to.name,raw_eligible=Items.ContainsKey(x.m_from.name),processed_eligible=Items.ContainsKey(x.m_to.name)}).Distinct().ToArray();File.WriteAllText(Path.Combine(report,"Registered_Ore_Ingot_Pairs.json"),JsonConvert.SerializeObject(pairs,Newtonsoft.Json.Formatting.Indented),new UTF8Encoding(false));
  Log.LogInfo("B731|pools-ready|registered="+Items.Count+"|ore-and-ingot-forms="+Items.Values.Count(x=>x.Category=="ore-or-ingot")+"|unknown-tier="+Items.Values.Count(x=>x.Tier<0));
 }
 /// <summary>
 /// Returns true when the crate needs no more work and false when the crate should be retried
 /// later. The bao731•loot state is 0 before any roll, 1 when an item is chosen but not yet added,
 /// 2 after the add attempt, and 3 when the roll was not selected. Only the ZDO owner writes. The
 /// crate must carry the loot152 markers and be an unbuilt CargoCrate. Marker ints from other
 /// systems end processing without a roll. An empty inventory returns false so the roll waits for
 /// default items.
 /// </summary>
 internal static bool TryLoot(Container c){ZNetView view=c.GetComponent<ZNetView>();if(!view||!view.IsValid())return false;ZDO z=view.GetZDO();if(z==null)return false;int state=z.GetInt("bao731•loot",0);if(state>=2)return true;if(!view.IsOwner())return false;if(z.GetInt("loot152•schema",0)!=1||string.IsNullOrEmpty(z.GetString("loot152•birth",""))||string.IsNullOrEmpty(z.GetString("loot152•world","")))return false;if(z.GetPrefab()!=Key("CargoCrate")||z.GetLong("creator",0L)!=0L)return false;if(z.GetInt("cointraderRewardChest",0)!=0||z.GetInt("enigma•box•schema",0)!=0||z.GetInt("enigma•cargo•rewardCrate",0)!=0||z.GetInt("dungeonLootingCrate",0)!=0||z.GetInt("tfAFK•fixture",0)!=0||z.GetInt("bp4•schema",0)!=0||z.GetInt("bp143•schema",0)!=0)return true;Inventory inv=c.GetInventory();if(inv==null||inv.GetAllItems().Count==0)return false;
  bool firstRoll=state==0;
  // Candidate eligibility uses the floor of the tier. For example, a 2.5-tier item qualifies in
  // Swamp (tier 2). Roll(seed)%10000 below 500 selects 500 of 10000 values, which is 5%. The
  // category is picked uniformly first and the item second, so an item in a small category is
  // likelier than one in a crowded category. The stack is 1..max. For an ore with a maximum stack
  // of 30, max is 5, so the stack is 1..5.
  if(firstRoll){int biome=BiomeTier(c.transform.position);if(biome<0)return true;string seed=z.m_uid+"|loot731";var candidates=Items.Values.Where(x=>x.Tier>=0&&Math.Floor(x.Tier)<=biome||x.Tier<0&&biome>=3).OrderBy(x=>x.Id,StringComparer.Ordinal).ToArray();if(candidates.Length==0)return true;bool selected=Roll(seed)%10000u<500u;Log.LogInfo("B731|loot-roll|actor="+z.m_uid+"|biome-tier="+biome+"|candidates="+candidates.Length+"|selected="+selected);if(!selected){z.Set("bao731•loot",3);return true;}string[] categories=candidates.Select(x=>x.Category).Distinct().OrderBy(x=>x,StringComparer.Ordinal).ToArray();string category=categories[Roll(seed+"|category")%categories.Length];LootCandidate[] byCategory=candidates.Where(x=>x.Category==category).ToArray();LootCandidate chosen=byCategory[Roll(seed+"|item")%byCategory.Length];int max=chosen.Category=="equipment"?1:Math.Min(chosen.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize,chosen.Category=="ore-or-ingot"?5:3);int amount=1+(int)(Roll(seed+"|stack")%(uint)Math.Max(1,max));z.Set("bao731•lootPrefab",chosen.Id);z.Set("bao731•lootStack",amount);z.Set("bao731•loot",1);}
  // A full crate returns false and stays at state 1, so a later tick or a container change can add
  // the item. State 2 is written before AddItem, which means a failed add is not attempted again.
  // An unknown prefab or zero stack ends processing without adding anything.
  if(inv.GetEmptySlots()<1){return false;}string prefabId=z.GetString("bao731•lootPrefab","");int stack=z.GetInt("bao731•lootStack",0);if(!Items.TryGetValue(prefabId,out LootCandidate loot)||stack<1)return true;ItemDrop.ItemData itemData=loot.Prefab.GetComponent<ItemDrop>().m_itemData.Clone();itemData.m_dropPrefab=loot.Prefab;itemData.m_stack=Math.Min(stack,itemData.m_shared.m_maxStackSize);itemData.m_quality=1;z.Set("bao731•loot",2);int added=itemData.m_stack;bool success=inv.AddItem(itemData);Log.LogInfo("B731|loot-result|actor="+z.m_uid+"|prefab="+prefabId+"|stack="+added+"|success="+success+"|no-automatic-retry-after-add");return true;}
 /// <summary>
 /// Catalog.json is read from the plugin's own folder. A wrong version throws before Harmony
 /// patching and before the coroutine starts. Each NativeOffers key contributes its text before the
 /// first '•' plus "CoinTrader" as a watched flag.
 /// </summary>
 void Awake(){Self=this;Log=Logger;string path=Path.Combine(Path.GetDirectoryName(Info.Location),"Catalog.json");Data=JsonConvert.DeserializeObject<Catalog>(File.ReadAllText(path));if(Data==null||Data.Version!="7.1.0-beta.2")throw new InvalidDataException("Wrong beta catalog version");foreach(string id in Data.NativeOffers.Keys)NativeFlags.Add(Key(id.Split('•')[0]+"CoinTrader"));harmony=new Harmony(Id);harmony.PatchAll(typeof(Plugin).Assembly);StartCoroutine(Work());Logger.LogInfo("B731|loaded|beta.2|trade=6% eligible new offers|loot=5% bonus roll|unknown tiers=Mountains onward|gameplay=NOT VERIFIED");}
 void OnDestroy(){if(harmony!=null)harmony.UnpatchSelf();}
 /// <summary>
 /// Hashes the string with two interleaved accumulators, one over even-indexed characters and one
 /// over odd-indexed characters. Hashing stops at the end of the string or at a NUL character, and
 /// each result is cached in Hashes.
 /// </summary>
 internal static int Key(string s){int cached;if(Hashes.TryGetValue(s,out cached))return cached;int h1=5381,h2=h1;for(int i=0;i<s.Length&&s[i]!=0;i+=2){h1=((h1<<5)+h1)^s[i];if(i==s.Length-1||s[i+1]==0)break;h2=((h2<<5)+h2)^s[i+1];}int key=h1+h2*1566083941;Hashes[s]=key;return key;}
 /// <summary>
 /// Deterministic 32-bit hash: each character is XORed in and then multiplied. Appending suffixes
 /// such as "|item" to the seed gives independent draws for the same object.
 /// </summary>
 internal static uint Roll(string s){uint h=2166136261;foreach(char c in s){h^=c;h*=16777619;}return h;}
 /// <summary>
 /// Maps the biome name to an ordinal from 0 to 7. Any other biome, or a missing world generator,
 /// returns -1, which callers treat as ineligible.
 /// </summary>
 internal static int BiomeTier(Vector3 pos){if(WorldGenerator.instance==null)return -1;switch(WorldGenerator.instance.GetBiome(pos).ToString()){case "Meadows":return 0;case "BlackForest":return 1;case "Swamp":return 2;case "Mountain":return 3;case "Plains":return 4;case "Mistlands":return 5;case "AshLands":return 6;case "DeepNorth":return 7;}return -1;}
 internal static bool Gear(ItemDrop.ItemData.SharedData s){string t=s.m_itemType.ToString();return t=="OneHandedWeapon"||t=="TwoHandedWeapon"||t=="TwoHandedWeaponLeft"||t=="Bow"||t=="Helmet"||t=="Chest"||t=="Legs"||t=="Shoulder";}
 /// <summary>
 /// Armor is the subset of Gear limited to the four wearable slots. Trade candidates must match the
 /// source offer on this test.
 /// </summary>
 internal static bool Armor(ItemDrop.ItemData.SharedData s){string t=s.m_itemType.ToString();return t=="Helmet"||t=="Chest"||t=="Legs"||t=="Shoulder";}
 /// <summary>
 /// Every second, the coroutine re-registers the RPC if needed and refreshes the catalog. It then
 /// checks at most 32 queued crates, starting at queueCursor. A crate is removed when it is
 /// destroyed, its 90 seconds have expired, or TryLoot finishes it. For example, with 70 queued the
 /// cursor moves 0, 32, 26. Errors are logged and the loop continues.
 /// </summary>
 IEnumerator Work(){while(true){yield return new WaitForSeconds(1f);try{RegisterReportAck();if(!ObjectDB.instance||!ZNetScene.instance||!ZNet.instance)continue;EnsureCatalog();var queued=Pending.ToArray();for(int i=0;i<Math.Min(32,queued.Length);i++){var pair=queued[(queueCursor+i)%queued.Length];if(!pair.Key||Time.time>pair.Value||TryLoot(pair.Key))Pending.Remove(pair.Key);}if(queued.Length>0)queueCursor=(queueCursor+32)%queued.Length;}catch(Exception e){Log.LogError("B731|work-error|"+e);}}}
 /// <summary>
 /// A networked container is identified by its ZDO prefab hash. A container without a valid
 /// ZNetView falls back to its GameObject name. Queuing an already queued container does not reset
 /// its deadline.
 /// </summary>
 internal static void Queue(Container c){if(!c||Pending.ContainsKey(c))return;ZNetView view=c.GetComponent<ZNetView>();if(view&&view.IsValid()){if(view.GetZDO()==null||view.GetZDO().GetPrefab()!=Key("CargoCrate"))return;}else if(c.gameObject.name!="CargoCrate"&&c.gameObject.name!="CargoCrate(Clone)")return;Pending[c]=Time.time+90f;}
 /// <summary>
 /// Runs on the server for four watched string keys only. The value is passed by reference, so
 /// changing it changes what is actually stored. Setting writing stops this method's own z.Set
 /// calls from being observed again.
 /// </summary>
 internal static void ObserveString(ZDO z,int key,ref string value){if(writing||Data==null)return;if(key!=Key("coinTraderRewardDataName")&&key!=Key("coinTraderRewardText")&&key!=Key("enigma•deal•page1")&&key!=Key("enigma•coinOffer•baseText"))return;if(!ZNet.instance||!ZNet.instance.IsServer()||!ZNetScene.instance)return;try{writing=true;
  // Only reward names listed in NativeOffers are handled. The mapped source is the prefab whose
  // gear class and tier the new offer must match.
  if(key==Key("coinTraderRewardDataName")){string source;if(!Data.NativeOffers.TryGetValue(value??"",out source))return;
   // bao731•decision is written before the roll, so each trader is decided once whether or not it
   // is selected. The trader must be an unowned or locally owned NpcTalk prefab and not yet traded
   // or specially marked. Candidates are craftable equipment in the same armor or weapon class and
   // the same whole tier. Unknown-tier candidates qualify only when the tier or biome is at least
   // 3. A roll below 600 of 10000 selects 6%. Quality is 1..min(12, max quality), and temper is
   // 1..3.
   if(z.GetInt("bao731•decision",0)==0){GameObject traderPrefab=ZNetScene.instance.GetPrefab(z.GetPrefab());if(!traderPrefab||!traderPrefab.GetComponent<NpcTalk>()||!z.IsOwner()&&z.GetOwner()!=0L)return;if(z.GetInt("isWelcomeTrader",0)!=0||z.GetInt("enigma•summer•ally",0)!=0||z.GetInt("tfAFK•fixture",0)!=0||z.GetInt("enigma•coinOffer•schema",0)!=0||z.GetInt("playerTradedOnce",0)!=0||z.GetInt("enigma•coinDeal•paid",0)!=0||!string.IsNullOrEmpty(z.GetString("enigma•coinDeal•id","")))return;EnsureCatalog();GameObject sourcePrefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(source):null;ItemDrop sourceDrop=sourcePrefab?sourcePrefab.GetComponent<ItemDrop>():null;if(!sourceDrop||!Gear(sourceDrop.m_itemData.m_shared))return;float tier;int biome=BiomeTier(z.GetPosition());if(!Data.Tiers.TryGetValue(source,out tier))tier=biome;var candidates=Items.Values.Where(x=>Data.Equipment.ContainsKey(x.Id)&&Craftable.Contains(x.Id)&&Gear(x.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared)&&Armor(x.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared)==Armor(sourceDrop.m_itemData.m_shared)&&(x.Tier>=0&&tier>=0&&Math.Floor(x.Tier)==Math.Floor(tier)||x.Tier<0&&Math.Max(tier,biome)>=3)).OrderBy(x=>x.Id,StringComparer.Ordinal).ToArray();if(candidates.Length==0)return;z.Set("bao731•decision",1);string seed=z.m_uid+"|trade731";bool selected=Roll(seed)%10000u<600u;Log.LogInfo("B731|offer-roll|actor="+z.m_uid+"|source="+source+"|tier="+tier+"|candidates="+candidates.Length+"|selected="+selected);if(!selected)return;LootCandidate chosen=candidates[Roll(seed+"|item")%candidates.Length];ItemDrop drop=chosen.Prefab.GetComponent<ItemDrop>();ItemDrop.ItemData.SharedData shared=drop.m_itemData.m_shared;int quality=1+(int)(Roll(seed+"|quality")%(uint)Math.Max(1,Math.Min(12,shared.m_maxQuality)));int temper=1+(int)(Roll(seed+"|temper")%3u);
    ItemDrop.ItemData item=drop.m_itemData.Clone();
    item.m_quality=quality;
    // basic is the clone's maximum durability at the rolled quality, as the game computes it.
    float basic=item.GetMaxDurability();
    // The target is four times the base durability plus twice the usual per-level gain, and never
    // less than basic. For example, with base 100, 50 per level and quality 3, the target is
    // 400+2·2·50 = 600.
    float target=Math.Max(basic,4f*shared.m_maxDurability+2*(quality-1)*shared.m_durabilityPerLevel);
    // Temper 1, 2 and 3 move a quarter, a half and all of the way from basic to the target. With
    // basic 200 and a target of 600, temper 2 gives 400.
    float tempered=basic+(target-basic)*(temper==1?0.25f:temper==2?0.5f:1f);
    // Items with no durability, or with a non-finite result, leave the trader unbound even though
    // its decision has already been recorded.
    if(basic<=0||!float.IsFinite(tempered))return;
    // A source reward ending in the •MKXLII suffix passes that suffix on to the new reward name.
    string reward=Data.Equipment[chosen.Id].Reward+(value.EndsWith("•MKXLII",StringComparison.Ordinal)?"•MKXLII":"");
    string itemName=Localization.instance!=null?Localization.instance.Localize(shared.m_name):chosen.Id;
    string label=itemName+" · quality "+quality+" · temper "+temper+" · durability "+tempered.ToString("0.#",CultureInfo.InvariantCulture);
    // These ZDO strings are read back later by the text branches, ObserveInt and the
    // resolved-write prefix. They must be written before bao731•bound is set.
    z.Set("bao731•sourceReward",value);z.Set("bao731•targetReward",reward);z.Set("bao731•prefab",chosen.Id);
    z.Set("bao731•oldFlag",value.Split('•')[0]+"CoinTrader");z.Set("bao731•newFlag",Data.Equipment[chosen.Id].Reward+"CoinTrader");
    z.Set("bao731•quality",quality);z.Set("bao731•temper",temper);z.Set("bao731•durability",tempered);z.Set("bao731•label",label);
    // Clears the old offer flag and raises the new one on this ZDO. Because writing is set,
    // ObserveInt lets these writes through unchanged.
    z.Set(z.GetString("bao731•oldFlag",""),0);z.Set(z.GetString("bao731•newFlag",""),1);z.Set("bao731•bound",1);
    Log.LogInfo("B731|offer-bound|actor="+z.m_uid+"|source="+source+"|item="+chosen.Id+"|tier="+chosen.Tier+"|quality="+quality+"|temper="+temper+"|durability="+tempered+"|price=original-native-offer|payment=unchanged");
   }
   // Once bound, every later write of the reward name is replaced with the stored target reward.
   if(z.GetInt("bao731•bound",0)==1)value=z.GetString("bao731•targetReward",value);
  }else if(z.GetInt("bao731•bound",0)==1&&z.GetInt("playerTradedOnce",0)==0&&z.GetInt("enigma•coinDeal•paid",0)==0){value=z.GetString("bao731•label",value);
  }
 }catch(Exception e){Log.LogError("B731|offer-error|"+e);}finally{writing=false;}}
 /// <summary>
 /// After binding, any write of the old native offer flag is forced to 0. Other watched flags pass
 /// through unchanged, and so do writes made while writing is set.
 /// </summary>
 internal static void ObserveInt(ZDO z,int key,ref int value){if(writing||!NativeFlags.Contains(key)||z.GetInt("bao731•bound",0)!=1)return;string old=z.GetString("bao731•oldFlag","");if(old.Length>0&&key==Key(old))value=0;}
 /// <summary>
 /// Registration is tied to the current ZRoutedRpc instance, so a new network session registers
 /// again. Calling this again within the same session does nothing.
 /// </summary>
 internal static void RegisterReportAck(){if(ZRoutedRpc.instance==null||registeredRpc==ZRoutedRpc.instance)return;ZRoutedRpc.instance.Register<string>("BAO_Beta_ReportAck",OnReportAck);registeredRpc=ZRoutedRpc.instance;}
 /// <summary>
 /// Shows an acknowledgement only when it comes from the server peer and a local player exists.
 /// </summary>
 static void OnReportAck(long sender,string text){if(ZRoutedRpc.instance==null||!ZNet.instance||ZNet.instance.GetServerPeer()==null||sender!=ZNet.instance.GetServerPeer().m_uid||!Player.m_localPlayer)return;Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,text);}
 static void Ack(long target,string text){if(ZRoutedRpc.instance!=null)ZRoutedRpc.instance.InvokeRoutedRPC(target,"BAO_Beta_ReportAck",text);}
 /// <summary>
 /// Tries the IANA timezone ID and then the Windows ID. If neither resolves, it falls back to UTC
 /// with a warning. The result is cached, so the lookup happens once.
 /// </summary>
 static TimeZoneInfo ReportZone(){if(reportZone!=null)return reportZone;foreach(string id in new[]{"America/New_York","Eastern Standard Time"}){try{reportZone=TimeZoneInfo.FindSystemTimeZoneById(id);return reportZone;}catch(TimeZoneNotFoundException){}catch(InvalidTimeZoneException){}}reportZone=TimeZoneInfo.Utc;Log.LogWarning("B731|reports|Eastern timezone unavailable; using UTC filenames/timestamps");return reportZone;}
 /// <summary>
 /// On the server, handles chat that is exactly "bug" or starts with "bug ". The talker's ZDO must
 /// belong to the sender, either by character id or by player id plus ownership. The message is cut
 /// to 500 characters and control characters become spaces. Per sender, a second report within 10
 /// seconds is refused, and an identical repeat is dropped silently. Globally, at most 120 reports
 /// are accepted in any rolling minute. Each report is appended as one JSON line to a file named by
 /// the local date. Timestamps and counters are updated only after the write succeeds.
 /// </summary>
 internal static void Report(Talker talker,long sender,int chatType,string text){if(!ZNet.instance||!ZNet.instance.IsServer()||text==null)return;string raw=text.Trim();if(!raw.Equals("bug",StringComparison.OrdinalIgnoreCase)&&!raw.StartsWith("bug ",StringComparison.OrdinalIgnoreCase))return;ZNetPeer peer=ZNet.instance.GetPeer(sender);ZNetView view=talker?talker.GetComponent<ZNetView>():null;if(peer==null||!view||!view.IsValid()||view.GetZDO()==null)return;ZDO z=view.GetZDO();bool own=z.m_uid==peer.m_characterID||peer.m_playerID!=0&&z.GetLong("playerID",0L)==peer.m_playerID&&z.GetOwner()==sender;if(!own)return;string message=raw.Length>3?raw.Substring(3).Trim():"";if(message.Length==0){Ack(sender,"Report a problem with: bug box not working");return;}bool truncated=message.Length>500;if(truncated)message=message.Substring(0,500);var cleaned=new StringBuilder();foreach(char ch in message)cleaned.Append(char.IsControl(ch)?' ':ch);message=cleaned.ToString().Trim();DateTimeOffset now=DateTimeOffset.UtcNow;lock(ReportLock){DateTimeOffset last;if(LastReport.TryGetValue(sender,out last)&&(now-last).TotalSeconds<10){string sameText;if(LastText.TryGetValue(sender,out sameText)&&sameText==message)return;Ack(sender,"Please wait 10 seconds between bug reports.");return;}while(GlobalReports.Count>0&&(now-GlobalReports.Peek()).TotalMinutes>=1)GlobalReports.Dequeue();if(GlobalReports.Count>=120){Ack(sender,"The report log is busy. Please try again in one minute.");return;}DateTimeOffset local=TimeZoneInfo.ConvertTime(now,ReportZone());string id=Guid.NewGuid().ToString("N").Substring(0,12);Vector3 pos=view.transform.position;var record=new{report_id=id,timestamp=local.ToString("o"),timestamp_utc=now.ToString("o"),timezone=ReportZone().Id,pack_version="7.1.0-beta.2",player=peer.m_playerName,player_id=peer.m_playerID,character_zdo=peer.m_characterID.ToString(),sender_session=sender,chat_type=chatType,position=new{x=Math.Round(pos.x,1),y=Math.Round(pos.y,1),z=Math.Round(pos.z,1)},message,truncated};string folder=Path.Combine(Paths.BepInExRootPath,"BetaReports");try{Directory.CreateDirectory(folder);string line=JsonConvert.SerializeObject(record);File.AppendAllText(Path.Combine(folder,"bugs-"+local.ToString("yyyy-MM-dd")+".jsonl"),line+Environment.NewLine,new UTF8Encoding(false));Log.LogInfo("BETA_BUG|"+line);LastReport[sender]=now;LastText[sender]=message;GlobalReports.Enqueue(now);Ack(sender,"Bug report saved: "+id+(truncated?" (first 500 characters)":""));}catch(Exception e){Log.LogError("B731|bug-report-save-failed|"+e);Ack(sender,"Bug report could not be saved. Please tell the server administrator.");}}}
 /// <summary>
 /// Holds the original dictionaries and their fields so the Finalizer can put them back after
 /// Write.
 /// </summary>
 internal sealed class ResolvedSnapshot{internal FieldInfo StringsField,IntsField;internal Dictionary<int,string> Strings;internal Dictionary<int,int> Ints;}
 [HarmonyPatch] static class EnigmaResolvedWrite{
  /// <summary>
  /// When the resolved-data type is absent, the whole patch is skipped instead of failing.
  /// </summary>
  static bool Prepare(){bool present=AccessTools.TypeByName("Data.ResolvedDataEntry")!=null;if(!present)Log.LogInfo("B746|client-compatible|EWP absent; server-only resolved trader write hook skipped");return present;}
  static MethodBase TargetMethod(){Type t=AccessTools.TypeByName("Data.ResolvedDataEntry") ?? throw new MissingMemberException("Pinned EWP ResolvedDataEntry is missing");return AccessTools.Method(t,"Write",new[]{typeof(ZDO)});}
  /// <summary>
  /// Works on copies of the entry's Strings and Ints instead of the originals. When the incoming
  /// ints carry no native or already-traded marker and the trader has CoinTrader set to 1, the
  /// reward name goes through ObserveString on the target ZDO. This can bind the trader in this
  /// same call.
  /// </summary>
  static void Prefix(object __instance,ZDO __0,out ResolvedSnapshot __state){__state=null;if(!ZNet.instance||!ZNet.instance.IsServer()||Data==null)return;try{FieldInfo stringsField=AccessTools.Field(__instance.GetType(),"Strings"),intsField=AccessTools.Field(__instance.GetType(),"Ints");var strings=stringsField.GetValue(__instance) as Dictionary<int,string>;var ints=intsField.GetValue(__instance) as Dictionary<int,int>;if(strings==null||strings.Count==0)return;var stringOverride=new Dictionary<int,string>(strings);var intOverride=ints!=null?new Dictionary<int,int>(ints):new Dictionary<int,int>();string value;int observed;bool native=intOverride.TryGetValue(Key("enigma•coinOffer•schema"),out observed)&&observed!=0||intOverride.TryGetValue(Key("playerTradedOnce"),out observed)&&observed!=0||intOverride.TryGetValue(Key("enigma•coinDeal•paid"),out observed)&&observed!=0||intOverride.TryGetValue(Key("isWelcomeTrader"),out observed)&&observed!=0||intOverride.TryGetValue(Key("enigma•summer•ally"),out observed)&&observed!=0||intOverride.TryGetValue(Key("tfAFK•fixture"),out observed)&&observed!=0;if(!native&&((intOverride.TryGetValue(Key("CoinTrader"),out observed)&&observed==1||__0.GetInt("CoinTrader",0)==1)&&stringOverride.TryGetValue(Key("coinTraderRewardDataName"),out value))){ObserveString(__0,Key("coinTraderRewardDataName"),ref value);stringOverride[Key("coinTraderRewardDataName")]=value;}
   // While bound and unpaid, the three text keys are relabeled and the displayed name shows the
   // label and any coin-pile count. The old flag is zeroed only when it is already present, while
   // the new flag is always set. The copies are swapped in only at the end, so an exception
   // restores whatever was swapped.
   if(__0.GetInt("bao731•bound",0)!=1)return;bool paid=intOverride.TryGetValue(Key("playerTradedOnce"),out observed)&&observed!=0||intOverride.TryGetValue(Key("enigma•coinDeal•paid"),out observed)&&observed!=0;foreach(string id in new[]{"coinTraderRewardText","enigma•deal•page1","enigma•coinOffer•baseText"}){int textKey=Key(id);if(!paid&&stringOverride.TryGetValue(textKey,out value)){ObserveString(__0,textKey,ref value);stringOverride[textKey]=value;}}int nameKey=Key("Humanoid.m_name");if(!paid&&stringOverride.ContainsKey(nameKey)){int wants;if(!intOverride.TryGetValue(Key("wantsCoinPiles"),out wants))wants=__0.GetInt("wantsCoinPiles",0);stringOverride[nameKey]="BAO Cointrader · "+__0.GetString("bao731•label","")+(wants>0?" · "+wants+" coin piles":"");}string oldFlag=__0.GetString("bao731•oldFlag",""),newFlag=__0.GetString("bao731•newFlag","");if(oldFlag.Length>0&&intOverride.ContainsKey(Key(oldFlag)))intOverride[Key(oldFlag)]=0;if(newFlag.Length>0)intOverride[Key(newFlag)]=1;__state=new ResolvedSnapshot{StringsField=stringsField,IntsField=intsField,Strings=strings,Ints=ints};stringsField.SetValue(__instance,stringOverride);intsField.SetValue(__instance,intOverride);}catch(Exception e){if(__state!=null){__state.StringsField.SetValue(__instance,__state.Strings);__state.IntsField.SetValue(__instance,__state.Ints);__state=null;}Log.LogError("B731|resolved-write-error|"+e);}}
  /// <summary>
  /// Runs even when Write throws. It puts the original dictionaries back and rethrows the same
  /// exception, so the entry's own data never keeps the overrides.
  /// </summary>
  static Exception Finalizer(object __instance,ResolvedSnapshot __state,Exception __exception){if(__state!=null){__state.StringsField.SetValue(__instance,__state.Strings);__state.IntsField.SetValue(__instance,__state.Ints);}return __exception;}
 }
 /// <summary>
 /// Lets ObserveString rewrite the string before it is stored.
 /// </summary>
 [HarmonyPatch(typeof(ZDO),nameof(ZDO.Set),new[]{typeof(int),typeof(string)})] static class StringPatch{static void Prefix(ZDO __instance,int __0,ref string __1){ObserveString(__instance,__0,ref __1);}}
 /// <summary>
 /// Lets ObserveInt replace the int before it is stored.
 /// </summary>
 [HarmonyPatch(typeof(ZDO),nameof(ZDO.Set),new[]{typeof(int),typeof(int),typeof(bool)})] static class IntPatch{static void Prefix(ZDO __instance,int __0,ref int __1){ObserveInt(__instance,__0,ref __1);}}
 [HarmonyPatch(typeof(Container),"Awake")] static class ContainerAwake{static void Postfix(Container __instance){Queue(__instance);}}
 /// <summary>
 /// Once the catalog exists, a successful load also attempts the loot immediately instead of
 /// waiting for the next coroutine tick.
 /// </summary>
 [HarmonyPatch(typeof(Container),"Load")] static class ContainerLoad{static void Postfix(Container __instance,bool __result){Queue(__instance);if(__result&&Items.Count>0){try{TryLoot(__instance);}catch(Exception e){Log.LogError("B731|loot-load-error|"+e);}}}}
 /// <summary>
 /// Retries crates left at state 1, for example because they were full, whenever their contents
 /// change.
 /// </summary>
 [HarmonyPatch(typeof(Container),"OnContainerChanged")] static class ContainerChange{static void Prefix(Container __instance){try{ZNetView view=__instance.GetComponent<ZNetView>();if(view&&view.IsValid()&&view.GetZDO()!=null&&view.GetZDO().GetInt("bao731•loot",0)==1)TryLoot(__instance);}catch(Exception e){Log.LogError("B731|loot-change-error|"+e);}}}
 [HarmonyPatch(typeof(Container),"AddDefaultItems")] static class ContainerDefaults{static void Postfix(Container __instance){Queue(__instance);}}
 /// <summary>
 /// Sees every routed chat line before the game handles it. Report ignores lines that are not bug
 /// commands.
 /// </summary>
 [HarmonyPatch(typeof(Talker),"RPC_Say")] static class ReportChat{static void Prefix(Talker __instance,long __0,int __1,UserInfo __2,string __3){try{Report(__instance,__0,__1,__3);}catch(Exception e){Log.LogError("B731|report-error|"+e);}}}
 /// <summary>
 /// Registers the ack handler as soon as a scene starts, without waiting for the first coroutine
 /// tick.
 /// </summary>
 [HarmonyPatch(typeof(ZNetScene),"Awake")] static class AckRegistration{static void Postfix(){RegisterReportAck();}}
}}
