// The host's part, in place of BepInEx inside a game server: loads the plug-in as the chainloader
// does, builds the world that a world file describes, and plays its events at the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace MelraTro {
 /// <summary>
 /// Program entry point, and the loader that the tests also call so that both load the plug-in from
 /// the same place.
 /// </summary>
 public static class Host{
  /// <summary>
  /// Exit codes: 2 when no world file is given, 1 when loading throws, otherwise 0. The root path
  /// is set before loading, because the plug-in's report files end up under it. The plug-in object
  /// is destroyed before Print runs, so the printout shows the state it leaves behind after
  /// unloading.
  /// </summary>
  static int Main(string[] args){if(args.Length<1){Console.WriteLine("usage: dotnet run --project example -- WORLD.json [BepInEx folder]");return 2;}Paths.BepInExRootPath=Path.GetFullPath(args.Length>1?args[1]:"BepInEx");BaseUnityPlugin plugin;try{plugin=Load();}catch(Exception e){Console.WriteLine("load failed: "+e);return 1;}World world=World.Play(File.ReadAllText(args[0]));UnityEngine.Object.Destroy(plugin.gameObject);world.Print();return 0;}
  /// <summary>
  /// The plug-in DLL built beside this program, with its Catalog.json.
  /// </summary>
  public static BaseUnityPlugin Load()=>Chainloader.Load(Path.Combine(AppContext.BaseDirectory,"SolvaNia_Multiplayer_Beta_Features.dll"));
 }
 /// <summary>
 /// Crates, Traders and Entries are filled as events spawn things, then read by Print and by the
 /// tests. talkers maps a peer uid to that peer's character. pending holds timed actions that Play
 /// drains. uid both owns and numbers spawned ZDOs, and nextId starts at 0 so the first spawn gets
 /// id uid:1.
 /// </summary>
 public sealed class World{public readonly List<Container> Crates=new List<Container>();public readonly List<ZDO> Traders=new List<ZDO>();public readonly List<Data.ResolvedDataEntry> Entries=new List<Data.ResolvedDataEntry>();readonly Dictionary<long,Talker> talkers=new Dictionary<long,Talker>();readonly List<(float at,Action run)> pending=new List<(float,Action)>();long uid;uint nextId;
  /// <summary>
  /// Builds the world, then plays its events over its seconds in frames of 0.25 s.
  /// </summary>
  public static World Play(string json){JObject w=JObject.Parse(json);World world=new World{uid=(long?)w["uid"]??1};world.Build(w);foreach(JObject e in w["events"]??new JArray())world.At(e,world.Spawn);for(float t=0;t<=((float?)w["seconds"]??10);t+=0.25f){while(world.pending.Any(p=>p.at<=t)){var next=world.pending.Where(p=>p.at<=t).OrderBy(p=>p.at).First();world.pending.Remove(next);next.run();}UnityEngine.Time.Step(0.25f);}return world;}
  /// <summary>
  /// Queues the action at the event's "at" second, or 0 when absent. Each frame, Play runs every
  /// entry with at &lt;= t, earliest first, and searches again after each run. An action queued
  /// during a frame for a time already reached therefore still runs in that frame. An event at 1.1
  /// s runs in the frame at t = 1.25.
  /// </summary>
  void At(JObject e,Action<JObject> run){pending.Add(((float?)e["at"]??0,()=>run(e)));}
  /// <summary>
  /// Step order matters. Item looks prefabs up through ObjectDB.instance, so items are registered
  /// before recipes, smelters and later spawns. The node defaults to server mode and shares the
  /// world's uid.
  /// </summary>
  void Build(JObject w){GameObject main=new GameObject("_GameMain");ZNet net=main.AddComponent<ZNet>();net.m_server=(bool?)w["server"]??true;net.m_uid=uid;ZRoutedRpc.instance=new ZRoutedRpc(uid);
   // Each key must name a static list field on one of the two catalog types. That list is cleared
   // and refilled in place from the JSON, converted to the field's own type, so anything already
   // holding the list sees the new contents.
   foreach(var p in (JObject)w["balrond"]??new JObject()){var field=typeof(Balrond.Crafting.FoodBalanceCatalog).GetField(p.Key)??typeof(Balrond.Alchemy.AlchemyGeneratedPrefabCatalog).GetField(p.Key);IList list=(IList)field.GetValue(null);list.Clear();foreach(object entry in (IList)p.Value.ToObject(field.FieldType))list.Add(entry);}
   // The item's JSON object is the shared data itself, so keys such as m_itemType and
   // m_maxStackSize land directly in SharedData. m_dropPrefab points back at the prefab, which is
   // where Print gets item names from.
   ObjectDB db=main.AddComponent<ObjectDB>();foreach(JObject i in w["items"]??new JArray()){GameObject prefab=new GameObject((string)i["name"]);ItemDrop drop=prefab.AddComponent<ItemDrop>();drop.m_itemData.m_shared=i.ToObject<ItemDrop.ItemData.SharedData>();drop.m_itemData.m_dropPrefab=prefab;db.m_items.Add(prefab);}
   // Resources are item names. A name ObjectDB lacks yields a requirement with a null item rather
   // than an error. Recipes are enabled unless "enabled" is false.
   foreach(JObject r in w["recipes"]??new JArray())db.m_recipes.Add(new Recipe{m_item=Item((string)r["item"]),m_enabled=(bool?)r["enabled"]??true,m_resources=r["resources"].Select(x=>new Piece.Requirement{m_resItem=Item((string)x)}).ToArray()});
   WorldGenerator.instance=new WorldGenerator();Localization.instance=new Localization();foreach(var p in (JObject)w["translations"]??new JObject())Localization.instance.m_translations[p.Key]=(string)p.Value;
   // Each peer's character ZDO gets id (peer uid, 1) and carries the peer's playerID. Its Talker
   // is keyed by peer uid, which is how "say" events find it. A repeated uid replaces the earlier
   // talker, but both peers stay in m_peers.
   foreach(JObject p in w["peers"]??new JArray()){ZNetPeer peer=p.ToObject<ZNetPeer>();peer.m_characterID=new ZDOID(peer.m_uid,1);net.m_peers.Add(peer);GameObject body=new GameObject(peer.m_playerName);ZDO z=new ZDO{m_uid=peer.m_characterID,m_owner=peer.m_uid};z.Set("playerID",peer.m_playerID);body.AddComponent<ZNetView>().m_zdo=z;talkers[peer.m_uid]=body.AddComponent<Talker>();}
   // Only a client gets a local player. The client test reads what was shown to it.
   if(!net.m_server)Player.m_localPlayer=new GameObject("Player").AddComponent<Player>();
   // A single prefab named "smelter" carries every conversion, each given as a [from, to] pair of
   // item names.
   ZNetScene scene=main.AddComponent<ZNetScene>();GameObject smelter=new GameObject("smelter");scene.m_prefabs.Add(smelter);smelter.AddComponent<Smelter>().m_conversion.AddRange((w["smelters"]??new JArray()).Select(x=>new Smelter.ItemConversion{m_from=Item((string)x[0]),m_to=Item((string)x[1])}));
   foreach(JValue n in w["npcs"]??new JArray()){GameObject npc=new GameObject((string)n);npc.AddComponent<NpcTalk>();scene.m_prefabs.Add(npc);}
  }
  /// <summary>
  /// Null when no prefab of that name is registered.
  /// </summary>
  ItemDrop Item(string name)=>ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
  /// <summary>
  /// crate and trader spawn count objects with their own ZDO ids; say and rpc are one chat line or
  /// one arriving RPC.
  /// </summary>
  void Spawn(JObject e){switch((string)e["do"]){
   // "via" picks whose character carries the line, while "peer" stays the sender. A line can
   // therefore come from one peer through another peer's character. The sender name is the
   // character object's name, which is the peer's player name.
   case "say":Talker talker=talkers[(long?)e["via"]??(long)e["peer"]];talker.RPC_Say((long)e["peer"],1,new UserInfo{Name=talker.name},(string)e["text"]);break;
   case "rpc":ZRoutedRpc.instance.Receive((long)e["from"],(string)e["name"],(string)e["text"]);break;
   // This branch serves crate and trader alike. The resolved entry is built once, before the loop,
   // so every copy from "count" shares it. Ids are pre-incremented: with uid 96, a count of 2 in a
   // fresh world gives 96:1 and 96:2. For traders, the entry's write replaces the plain "set"
   // values, and each "then" later sets more values on the same ZDO.
   default:Data.ResolvedDataEntry entry=(bool?)e["ewp"]==true?Entry((JObject)e["set"]):null;for(int n=0;n<((int?)e["count"]??1);n++){ZDO z=new ZDO{m_uid=new ZDOID(uid,++nextId),m_owner=(long?)e["owner"]??uid,m_prefab=ZDO.Hash((string)e["prefab"]),m_position=new Vector3((float?)e["x"]??0,0,(float?)e["z"]??0)};
    // Values are on the ZDO before the Container is added, so anything reacting to that addition
    // sees them. Each "then" removes the first inventory item "take" times, at that entry's own
    // absolute "at" second.
    if((string)e["do"]=="crate"){GameObject go=new GameObject((string)e["prefab"]);go.transform.position=z.m_position;go.AddComponent<ZNetView>().m_zdo=z;Set(z,e["set"]);Container c=go.AddComponent<Container>();c.GetInventory().m_slots=(int?)e["slots"]??8;c.m_defaultItems.AddRange((e["items"]??new JArray()).Select(x=>Item((string)x).m_itemData));c.AddDefaultItems();c.Load();Crates.Add(c);foreach(JObject then in e["then"]??new JArray())At(then,x=>{for(int k=0;k<(int)x["take"];k++)c.GetInventory().RemoveItem(c.GetInventory().GetAllItems()[0]);});}
    else{Traders.Add(z);if(entry!=null)entry.Write(z);else Set(z,e["set"]);foreach(JObject then in e["then"]??new JArray())At(then,x=>Set(z,x["set"]));}}break;}}
  /// <summary>
  /// Writes by name in order: an int goes in as an int, or as a long when too large for one.
  /// </summary>
  static void Set(ZDO z,JToken values){foreach(var p in (JObject)values??new JObject()){if(p.Value.Type==JTokenType.String)z.Set(p.Key,(string)p.Value);else if((long)p.Value is long l&&l==(int)l)z.Set(p.Key,(int)l);else z.Set(p.Key,(long)p.Value);}}
  /// <summary>
  /// As Expand World Prefabs does, one resolved entry is written to every spawn of its event.
  /// </summary>
  Data.ResolvedDataEntry Entry(JObject values){Data.ResolvedDataEntry entry=new Data.ResolvedDataEntry();foreach(var p in values){if(p.Value.Type==JTokenType.String)entry.Strings[ZDO.Hash(p.Key)]=(string)p.Value;else entry.Ints[ZDO.Hash(p.Key)]=(int)p.Value;}Entries.Add(entry);return entry;}
  /// <summary>
  /// Keys whose string values Print shows for each trader and each resolved entry.
  /// </summary>
  static readonly string[] Shown={"coinTraderRewardDataName","coinTraderRewardText","enigma•deal•page1","enigma•coinOffer•baseText","Humanoid.m_name"};
  public void Print(){
   // Biome is looked up from the crate's position, so crates at different x can report different
   // biomes.
   foreach(Container c in Crates){ZDO z=c.GetComponent<ZNetView>().GetZDO();Console.WriteLine("crate "+z.m_uid+" "+WorldGenerator.instance.GetBiome(z.m_position)+" loot="+z.GetInt("bao731•loot")+" ["+string.Join(", ",c.GetInventory().GetAllItems().Select(x=>x.m_dropPrefab.name+" x"+x.m_stack))+"]");}
   // The old and new flag values are names of further keys. When the old one is set, the ints
   // stored under both named keys are printed too.
   foreach(ZDO z in Traders){string old=z.GetString("bao731•oldFlag"),bound=z.GetString("bao731•newFlag");Console.WriteLine("trader "+z.m_uid+" decision="+z.GetInt("bao731•decision")+string.Concat(Shown.Select(n=>" | "+n+"="+z.GetString(n)))+(old.Length>0?" | "+old+"="+z.GetInt(old)+" | "+bound+"="+z.GetInt(bound):""));}
   // Only the shown keys present in the entry are printed. Ints follow the dictionary's
   // enumeration order.
   foreach(Data.ResolvedDataEntry entry in Entries)Console.WriteLine("ewp entry after its writes:"+string.Concat(Shown.Where(n=>entry.Strings.ContainsKey(ZDO.Hash(n))).Select(n=>" | "+n+"="+entry.Strings[ZDO.Hash(n)]))+" | ints="+string.Join(",",entry.Ints.Values));
   // Every routed RPC the plug-in sent, grouped by target peer in send order.
   foreach(var box in ZRoutedRpc.instance.m_outbox)foreach(string rpc in box.Value)Console.WriteLine("rpc to peer "+box.Key+": "+rpc);
  }
 }
}
