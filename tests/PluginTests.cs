using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelraTro {
 /// <summary>
 /// The plug-in's state is static and its patches are process-wide, so every test runs in this one
 /// class, one after another, against the plug-in that the stand-in loader loaded.
 /// </summary>
 public class PluginTests{
  static BaseUnityPlugin plugin;
  const string Marks="\"loot152•schema\":1,\"loot152•birth\":\"b\",\"loot152•world\":\"w\"";
  const string Sword="""[{"do":"trader","prefab":"BAO_CoinTrader","x":2500,"set":{"CoinTrader":1,"BAO_OfferSwordCoinTrader":1,"coinTraderRewardDataName":"BAO_OfferSword•MKXLII","coinTraderRewardText":"A sword"},"then":[{"at":1,"set":{"coinTraderRewardText":"Again","BAO_OfferSwordCoinTrader":1}},{"at":2,"set":{"playerTradedOnce":1,"enigma•deal•page1":"Sold"}}]}]""";
  public PluginTests(){Paths.BepInExRootPath=Directory.CreateTempSubdirectory().FullName;if(!plugin)plugin=Host.Load();}
  /// <summary>
  /// Plays the sample world's items, recipes and smelters with these events; the first thing it
  /// spawns gets ZDO id uid:1.
  /// </summary>
  static World Play(string events,long uid=1,Action<JObject> edit=null){JObject w=JObject.Parse(File.ReadAllText("world.json"));w["uid"]=uid;w["seconds"]=3;w["events"]=JArray.Parse(events);edit?.Invoke(w);return World.Play(w.ToString());}
  static string Capture(Action run){TextWriter was=Console.Out;StringWriter log=new StringWriter();Console.SetOut(log);try{run();}finally{Console.SetOut(was);}return log.ToString();}
  static ZDO Zdo(Container c)=>c.GetComponent<ZNetView>().GetZDO();
  static JObject[] Pools()=>JArray.Parse(File.ReadAllText(Path.Combine(Paths.BepInExRootPath,"BetaReports","Registered_BAO_Beta_Pools.json"))).Cast<JObject>().ToArray();
  static string[] Reports()=>Directory.GetFiles(Path.Combine(Paths.BepInExRootPath,"BetaReports"),"bugs-*.jsonl").SelectMany(File.ReadAllLines).ToArray();
  static List<string> Sent(long peer)=>ZRoutedRpc.instance.m_outbox.TryGetValue(peer,out List<string> sent)?sent:new List<string>();

  [Fact] public void Load_reads_its_catalog_patches_the_game_and_refuses_another_version(){
   UnityEngine.Object.Destroy(plugin.gameObject);Assert.Contains("B731|loaded",Capture(()=>plugin=Host.Load()));
   Assert.StartsWith("BAO_Reward",Play(Sword).Traders[0].GetString("coinTraderRewardDataName"));
   string dir=Directory.CreateTempSubdirectory().FullName,dll=Path.Combine(dir,"SolvaNia_Multiplayer_Beta_Features.dll");File.Copy(typeof(Plugin).Assembly.Location,dll);File.WriteAllText(Path.Combine(dir,"Catalog.json"),"{\"Version\":\"7.0.0\"}");
   Assert.Throws<InvalidDataException>(()=>Chainloader.Load(dll));
   // The refused copy is the same assembly, so its Awake replaced the catalog: load the good one again.
   UnityEngine.Object.Destroy(plugin.gameObject);plugin=Host.Load();
  }
  [Fact] public void Pools_are_written_from_items_recipes_and_smelters_and_rebuilt_for_a_changed_ObjectDB(){
   Play("[]");JObject sword=Pools().Single(x=>(string)x["prefab"]=="SwordBronze_bal");Assert.Equal("equipment",(string)sword["category"]);Assert.Equal(2f,(float)sword["tier"]);
   Assert.Contains(JArray.Parse(File.ReadAllText(Path.Combine(Paths.BepInExRootPath,"BetaReports","Registered_Ore_Ingot_Pairs.json"))),x=>(string)x["raw"]=="CopperOre_bal"&&(string)x["processed"]=="Copper_bal");
   UnityEngine.GameObject silver=new UnityEngine.GameObject("SilverOre_bal");silver.AddComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize=5;ObjectDB.instance.m_items.Add(silver);UnityEngine.Time.Step(1);
   Assert.Equal("ore-or-ingot",(string)Pools().Single(x=>(string)x["prefab"]=="SilverOre_bal")["category"]);
  }
  [Fact] public void An_eligible_crate_that_rolls_gets_an_item_of_its_biome_tier_and_one_that_does_not_stays_untouched(){
   World w=Play("[{\"do\":\"crate\",\"prefab\":\"CargoCrate\",\"x\":2500,\"count\":2,\"items\":[\"Wood_bal\"],\"set\":{"+Marks+"}}]",96);
   ZDO won=Zdo(w.Crates[0]);Assert.Equal(2,won.GetInt("bao731•loot"));ItemDrop.ItemData bonus=w.Crates[0].GetInventory().GetAllItems()[1];LootCandidate chosen=Plugin.Items[won.GetString("bao731•lootPrefab")];
   Assert.Equal(chosen.Id,bonus.m_dropPrefab.name);Assert.InRange(chosen.Tier,0,2.99f);Assert.InRange(bonus.m_stack,1,chosen.Category=="equipment"?1:chosen.Category=="ore-or-ingot"?5:3);
   Assert.Equal(3,Zdo(w.Crates[1]).GetInt("bao731•loot"));Assert.Single(w.Crates[1].GetInventory().GetAllItems());
  }
  [Fact] public void A_selected_trader_gets_the_bound_reward_and_flags_and_shows_its_label_until_paid(){
   ZDO z=Play(Sword).Traders[0];string reward=z.GetString("coinTraderRewardDataName");
   Assert.Equal(Plugin.Data.Equipment[z.GetString("bao731•prefab")].Reward+"•MKXLII",reward);Assert.Equal(0,z.GetInt("BAO_OfferSwordCoinTrader"));Assert.Equal(1,z.GetInt(reward.Split('•')[0]+"CoinTrader"));
   Assert.Equal(z.GetString("bao731•label"),z.GetString("coinTraderRewardText"));Assert.Equal("Sold",z.GetString("enigma•deal•page1"));
  }
  [Fact] public void An_Expand_World_Prefabs_write_binds_the_trader_and_leaves_its_entry_as_it_was(){
   World w=Play("""[{"do":"trader","prefab":"BAO_CoinTrader","x":2500,"ewp":true,"set":{"coinTraderRewardDataName":"BAO_OfferHelmet•v1","Humanoid.m_name":"Cointrader","CoinTrader":1,"BAO_OfferHelmetCoinTrader":1,"wantsCoinPiles":3}}]""");ZDO z=w.Traders[0];
   Assert.Equal(Plugin.Data.Equipment[z.GetString("bao731•prefab")].Reward,z.GetString("coinTraderRewardDataName"));Assert.Equal("BAO Cointrader · "+z.GetString("bao731•label")+" · 3 coin piles",z.GetString("Humanoid.m_name"));Assert.Equal(0,z.GetInt("BAO_OfferHelmetCoinTrader"));
   Data.ResolvedDataEntry entry=w.Entries[0];Assert.Equal("BAO_OfferHelmet•v1",entry.Strings[ZDO.Hash("coinTraderRewardDataName")]);Assert.Equal("Cointrader",entry.Strings[ZDO.Hash("Humanoid.m_name")]);Assert.Equal(new[]{1,1,3},entry.Ints.Values);
  }
  [Fact] public void A_bug_line_is_saved_and_acknowledged_and_a_bare_bug_gets_the_usage(){
   Play("""[{"do":"say","peer":100,"text":"bug the lid sticks"},{"at":1,"do":"say","peer":101,"text":" BUG "}]""");
   JObject saved=JObject.Parse(Reports().Single());Assert.Equal("the lid sticks",(string)saved["message"]);Assert.Equal("Astrid",(string)saved["player"]);
   Assert.Equal(new[]{"BAO_Beta_ReportAck(Bug report saved: "+saved["report_id"]+")"},Sent(100));Assert.Equal(new[]{"BAO_Beta_ReportAck(Report a problem with: bug box not working)"},Sent(101));
  }
  [Fact] public void A_client_shows_acks_only_from_the_server_peer(){
   World.Play(File.ReadAllText("client.json"));Assert.Equal(new[]{"Bug report saved: 0123456789ab"},Player.m_localPlayer.m_shown);
  }
  [Fact] public void After_unload_native_offers_are_no_longer_rewritten(){
   UnityEngine.Object.Destroy(plugin.gameObject);Assert.Equal("BAO_OfferSword•MKXLII",Play(Sword).Traders[0].GetString("coinTraderRewardDataName"));plugin=Host.Load();
  }
 }
}
