/*
 * These xUnit tests load the plug-in once into a static field and drive World.Play with event
 * lists merged into a sample world file. They then check the ZDO values, the report and pool
 * files, and the routed RPCs the plug-in produced. Each test instance points the BepInEx root at a
 * fresh temporary directory, so file reads see only that test's output. Tests that destroy the
 * plug-in or patch a method restore it before returning, because the plug-in and its patches
 * outlive each test.
 */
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
  /// <summary>
  /// Shared by every test instance. It is replaced whenever a test destroys and reloads the
  /// plug-in.
  /// </summary>
  static BaseUnityPlugin plugin;
  /// <summary>
  /// The three loot152 values carried by crates expected to be eligible. A crate with an empty set
  /// is the unmarked case, and it gets nothing.
  /// </summary>
  const string Marks="\"loot152•schema\":1,\"loot152•birth\":\"b\",\"loot152•world\":\"w\"";
  /// <summary>
  /// A trader at x 2500 with a native sword offer. At 1 s its text and offer flag are rewritten; at
  /// 2 s it is marked as traded once and given page text. The tests expect the binding and label to
  /// survive the 1 s rewrite.
  /// </summary>
  const string Sword="""[{"do":"trader","prefab":"BAO_CoinTrader","x":2500,"set":{"CoinTrader":1,"BAO_OfferSwordCoinTrader":1,"coinTraderRewardDataName":"BAO_OfferSword•MKXLII","coinTraderRewardText":"A sword"},"then":[{"at":1,"set":{"coinTraderRewardText":"Again","BAO_OfferSwordCoinTrader":1}},{"at":2,"set":{"playerTradedOnce":1,"enigma•deal•page1":"Sold"}}]}]""";
  /// <summary>
  /// xUnit builds a new instance per test, so each test gets its own root. Loading happens only
  /// while the static field holds no live plug-in.
  /// </summary>
  public PluginTests(){Paths.BepInExRootPath=Directory.CreateTempSubdirectory().FullName;if(!plugin)plugin=Host.Load();}
  /// <summary>
  /// Plays the sample world's items, recipes and smelters with these events; the first thing it
  /// spawns gets ZDO id uid:1.
  /// </summary>
  static World Play(string events,long uid=1,Action<JObject> edit=null){JObject w=JObject.Parse(File.ReadAllText("world.json"));w["uid"]=uid;w["seconds"]=3;w["events"]=JArray.Parse(events);edit?.Invoke(w);return World.Play(w.ToString());}
  /// <summary>
  /// The original writer is restored in finally, so later output is not lost when the action
  /// throws.
  /// </summary>
  static string Capture(Action run){TextWriter was=Console.Out;StringWriter log=new StringWriter();Console.SetOut(log);try{run();}finally{Console.SetOut(was);}return log.ToString();}
  static ZDO Zdo(Container c)=>c.GetComponent<ZNetView>().GetZDO();
  /// <summary>
  /// Reads the pools file from the current test's root, so it reflects only pools written during
  /// this test.
  /// </summary>
  static JObject[] Pools()=>JArray.Parse(File.ReadAllText(Path.Combine(Paths.BepInExRootPath,"BetaReports","Registered_BAO_Beta_Pools.json"))).Cast<JObject>().ToArray();
  static string[] Reports()=>Directory.GetFiles(Path.Combine(Paths.BepInExRootPath,"BetaReports"),"bugs-*.jsonl").SelectMany(File.ReadAllLines).ToArray();
  /// <summary>
  /// Gives an empty list for a peer that was never sent anything, so tests can assert on it
  /// directly.
  /// </summary>
  static List<string> Sent(long peer)=>ZRoutedRpc.instance.m_outbox.TryGetValue(peer,out List<string> sent)?sent:new List<string>();

  /// <summary>
  /// Reloading must print the loaded line, and binding must still work afterwards. A copy of the
  /// same DLL beside a catalog of another version must throw InvalidDataException while loading.
  /// </summary>
  [Fact] public void Load_reads_its_catalog_patches_the_game_and_refuses_another_version(){
   UnityEngine.Object.Destroy(plugin.gameObject);Assert.Contains("B731|loaded",Capture(()=>plugin=Host.Load()));
   Assert.StartsWith("BAO_Reward",Play(Sword).Traders[0].GetString("coinTraderRewardDataName"));
   string dir=Directory.CreateTempSubdirectory().FullName,dll=Path.Combine(dir,"SolvaNia_Multiplayer_Beta_Features.dll");File.Copy(typeof(Plugin).Assembly.Location,dll);File.WriteAllText(Path.Combine(dir,"Catalog.json"),"{\"Version\":\"7.0.0\"}");
   Assert.Throws<InvalidDataException>(()=>Chainloader.Load(dll));
   // The refused copy is the same assembly, so its Awake replaced the catalog: load the good one again.
   UnityEngine.Object.Destroy(plugin.gameObject);plugin=Host.Load();
  }
  /// <summary>
  /// A Play with no events writes both pool files. Adding an item to ObjectDB and stepping one
  /// second must rebuild the pools to include it; a stack size of 5 puts it in ore-or-ingot.
  /// </summary>
  [Fact] public void Pools_are_written_from_items_recipes_and_smelters_and_rebuilt_for_a_changed_ObjectDB(){
   Play("[]");JObject sword=Pools().Single(x=>(string)x["prefab"]=="SwordBronze_bal");Assert.Equal("equipment",(string)sword["category"]);Assert.Equal(2f,(float)sword["tier"]);
   Assert.Contains(JArray.Parse(File.ReadAllText(Path.Combine(Paths.BepInExRootPath,"BetaReports","Registered_Ore_Ingot_Pairs.json"))),x=>(string)x["raw"]=="CopperOre_bal"&&(string)x["processed"]=="Copper_bal");
   UnityEngine.GameObject silver=new UnityEngine.GameObject("SilverOre_bal");silver.AddComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize=5;ObjectDB.instance.m_items.Add(silver);UnityEngine.Time.Step(1);
   Assert.Equal("ore-or-ingot",(string)Pools().Single(x=>(string)x["prefab"]=="SilverOre_bal")["category"]);
  }
  /// <summary>
  /// Uid 96 makes the ids 96:1 and 96:2. The first copy rolls (loot 2) and the second does not
  /// (loot 3). The bonus is the item after Wood_bal. Its stack is capped at 1 for equipment, 5 for
  /// ore-or-ingot and 3 otherwise, and its tier is below 3 at x 2500.
  /// </summary>
  [Fact] public void An_eligible_crate_that_rolls_gets_an_item_of_its_biome_tier_and_one_that_does_not_stays_untouched(){
   World w=Play("[{\"do\":\"crate\",\"prefab\":\"CargoCrate\",\"x\":2500,\"count\":2,\"items\":[\"Wood_bal\"],\"set\":{"+Marks+"}}]",96);
   ZDO won=Zdo(w.Crates[0]);Assert.Equal(2,won.GetInt("bao731•loot"));ItemDrop.ItemData bonus=w.Crates[0].GetInventory().GetAllItems()[1];LootCandidate chosen=Plugin.Items[won.GetString("bao731•lootPrefab")];
   Assert.Equal(chosen.Id,bonus.m_dropPrefab.name);Assert.InRange(chosen.Tier,0,2.99f);Assert.InRange(bonus.m_stack,1,chosen.Category=="equipment"?1:chosen.Category=="ore-or-ingot"?5:3);
   Assert.Equal(3,Zdo(w.Crates[1]).GetInt("bao731•loot"));Assert.Single(w.Crates[1].GetInventory().GetAllItems());
  }
  /// <summary>
  /// The reward keeps the native suffix. The native flag drops to 0, while the flag built from the
  /// reward prefix plus "CoinTrader" is 1. The label persists despite the 1 s rewrite, and the 2 s
  /// page text is kept.
  /// </summary>
  [Fact] public void A_selected_trader_gets_the_bound_reward_and_flags_and_shows_its_label_until_paid(){
   ZDO z=Play(Sword).Traders[0];string reward=z.GetString("coinTraderRewardDataName");
   Assert.Equal(Plugin.Data.Equipment[z.GetString("bao731•prefab")].Reward+"•MKXLII",reward);Assert.Equal(0,z.GetInt("BAO_OfferSwordCoinTrader"));Assert.Equal(1,z.GetInt(reward.Split('•')[0]+"CoinTrader"));
   Assert.Equal(z.GetString("bao731•label"),z.GetString("coinTraderRewardText"));Assert.Equal("Sold",z.GetString("enigma•deal•page1"));
  }
  /// <summary>
  /// The trader gets the bare reward and a name built from the label and wantsCoinPiles 3. The
  /// shared entry must still hold its own strings and ints 1, 1, 3 in insertion order.
  /// </summary>
  [Fact] public void An_Expand_World_Prefabs_write_binds_the_trader_and_leaves_its_entry_as_it_was(){
   World w=Play("""[{"do":"trader","prefab":"BAO_CoinTrader","x":2500,"ewp":true,"set":{"coinTraderRewardDataName":"BAO_OfferHelmet•v1","Humanoid.m_name":"Cointrader","CoinTrader":1,"BAO_OfferHelmetCoinTrader":1,"wantsCoinPiles":3}}]""");ZDO z=w.Traders[0];
   Assert.Equal(Plugin.Data.Equipment[z.GetString("bao731•prefab")].Reward,z.GetString("coinTraderRewardDataName"));Assert.Equal("BAO Cointrader · "+z.GetString("bao731•label")+" · 3 coin piles",z.GetString("Humanoid.m_name"));Assert.Equal(0,z.GetInt("BAO_OfferHelmetCoinTrader"));
   Data.ResolvedDataEntry entry=w.Entries[0];Assert.Equal("BAO_OfferHelmet•v1",entry.Strings[ZDO.Hash("coinTraderRewardDataName")]);Assert.Equal("Cointrader",entry.Strings[ZDO.Hash("Humanoid.m_name")]);Assert.Equal(new[]{1,1,3},entry.Ints.Values);
  }
  /// <summary>
  /// "bug " with text is saved with the rest as message. A bare " BUG ", after trimming and
  /// ignoring case, gets the usage acknowledgement instead.
  /// </summary>
  [Fact] public void A_bug_line_is_saved_and_acknowledged_and_a_bare_bug_gets_the_usage(){
   Play("""[{"do":"say","peer":100,"text":"bug the lid sticks"},{"at":1,"do":"say","peer":101,"text":" BUG "}]""");
   JObject saved=JObject.Parse(Reports().Single());Assert.Equal("the lid sticks",(string)saved["message"]);Assert.Equal("Astrid",(string)saved["player"]);
   Assert.Equal(new[]{"BAO_Beta_ReportAck(Bug report saved: "+saved["report_id"]+")"},Sent(100));Assert.Equal(new[]{"BAO_Beta_ReportAck(Report a problem with: bug box not working)"},Sent(101));
  }
  /// <summary>
  /// The client world's events carry acknowledgements from several senders, and only the server's
  /// one may reach the player.
  /// </summary>
  [Fact] public void A_client_shows_acks_only_from_the_server_peer(){
   World.Play(File.ReadAllText("client.json"));Assert.Equal(new[]{"Bug report saved: 0123456789ab"},Player.m_localPlayer.m_shown);
  }
  /// <summary>
  /// With the plug-in destroyed, the native reward name must pass through unchanged. Reloading
  /// keeps later tests working.
  /// </summary>
  [Fact] public void After_unload_native_offers_are_no_longer_rewritten(){
   UnityEngine.Object.Destroy(plugin.gameObject);Assert.Equal("BAO_OfferSword•MKXLII",Play(Sword).Traders[0].GetString("coinTraderRewardDataName"));plugin=Host.Load();
  }
  /// <summary>
  /// Added recipes give Bronze_bal tier 2 from SwordIron_bal and leave Salt at -1, meaning no tier,
  /// from Bread. A consumable stacking to 5 becomes a spice, and an item with stack size 0 is left
  /// out.
  /// </summary>
  [Fact] public void Pool_tiers_spread_down_from_recipes_and_smelters_and_the_first_matching_category_wins(){
   Play("[]",edit:w=>{((JArray)w["recipes"]).Add(JObject.Parse("{\"item\":\"SwordIron_bal\",\"resources\":[\"Bronze_bal\"]}"));((JArray)w["recipes"]).Add(JObject.Parse("{\"item\":\"Bread\",\"resources\":[\"Salt\"]}"));((JArray)w["items"]).Add(JObject.Parse("{\"name\":\"SpicedMead_bal\",\"m_itemType\":\"Consumable\",\"m_maxStackSize\":5}"));((JArray)w["items"]).Add(JObject.Parse("{\"name\":\"Ghost_bal\",\"m_maxStackSize\":0}"));});
   Dictionary<string,JObject> pools=Pools().ToDictionary(x=>(string)x["prefab"]);
   foreach(var (id,category,tier) in new[]{("Bronze_bal","ingredient-material",2f),("Copper_bal","ore-or-ingot",2f),("CopperOre_bal","ore-or-ingot",2f),("IronScrap_bal","ore-or-ingot",3f),("Salt","ingredient-material",-1f),("HelmetIron_bal","ingredient-material",3f),("SpicedMead_bal","spice",-1f),("MeadHealth_bal","potion-mead-alchemy",-1f),("BAO_AlchemyTonic","potion-mead-alchemy",-1f),("Bread","food",-1f)}){Assert.Equal(category,(string)pools[id]["category"]);Assert.Equal(tier,(float)pools[id]["tier"]);}
   Assert.DoesNotContain(new[]{"TrophyBoar_bal","CryptKey_bal","Coins","Ghost_bal"},pools.ContainsKey);
  }
  /// <summary>
  /// Uid 96 keeps the first crate on the rolling id. A seconds value of 0 plays only the frame at t
  /// = 0.
  /// </summary>
  static World Crate(string set,string items,int slots,int count=1,float seconds=3)=>Play("[{\"do\":\"crate\",\"prefab\":\"CargoCrate\",\"x\":2500,\"count\":"+count+",\"slots\":"+slots+",\"items\":"+items+",\"set\":{"+set+"}}]",96,w=>w["seconds"]=seconds);
  /// <summary>
  /// Pending is cleared first so earlier tests' crates don't count. Dungeon-flagged, player-built
  /// and unmarked crates get loot 0. An empty crate waits, and is gone from Pending after 91 more
  /// seconds. A full crate gets 1 until one item is taken, then rolls to 2. Of 70 waiting crates,
  /// exactly 32 roll in one one-second step.
  /// </summary>
  [Fact] public void Crates_flagged_built_or_unmarked_get_nothing_empty_and_full_ones_wait_and_the_worker_is_bounded(){
   Plugin.Pending.Clear();
   foreach(string set in new[]{Marks+",\"dungeonLootingCrate\":1",Marks+",\"creator\":5000000001",""}){Container c=Crate(set,"[\"Wood_bal\"]",1).Crates[0];Assert.Equal(0,Zdo(c).GetInt("bao731•loot"));Assert.Single(c.GetInventory().GetAllItems());}
   Container empty=Crate(Marks,"[]",8).Crates[0];Assert.True(Plugin.Pending.ContainsKey(empty));Assert.Equal(0,Zdo(empty).GetInt("bao731•loot"));
   Container full=Crate(Marks,"[\"Wood_bal\",\"Flint_bal\"]",2).Crates[0];Assert.Equal(1,Zdo(full).GetInt("bao731•loot"));
   full.GetInventory().RemoveItem(full.GetInventory().GetAllItems()[0]);Assert.Equal(2,Zdo(full).GetInt("bao731•loot"));Assert.Equal(2,full.GetInventory().GetAllItems().Count);
   UnityEngine.Time.Step(91);Assert.False(Plugin.Pending.ContainsKey(empty));
   Plugin.Items.Clear();Plugin.Pending.Clear();World many=Crate(Marks,"[\"Wood_bal\"]",8,70,0);int Rolled()=>many.Crates.Count(x=>Zdo(x).GetInt("bao731•loot")!=0);int before=Rolled();UnityEngine.Time.Step(1);Assert.Equal(32,Rolled()-before);
  }
  /// <summary>
  /// Uid 1 matches the Sword test's ids.
  /// </summary>
  static ZDO Trader(string set,Action<JObject> edit=null)=>Play("[{\"do\":\"trader\",\"prefab\":\"BAO_CoinTrader\",\"x\":2500,\"set\":{"+set+"}}]",1,edit).Traders[0];
  /// <summary>
  /// Welcome, already traded, summer-ally and non-gear offers, and worlds without recipes, all give
  /// decision 0. For durability, quality 2 and temper 2 give basic 1200 and target max(1200, 4400)
  /// = 4400, so the label ends with 1200 + 3200 × 0.5 = 2800.
  /// </summary>
  [Fact] public void Traders_excluded_or_without_gear_or_candidates_are_not_rolled_and_a_bound_offer_follows_the_durability_formula(){
   const string sword="\"coinTraderRewardDataName\":\"BAO_OfferSword•MKXLII\"";
   foreach(string set in new[]{"\"isWelcomeTrader\":1,"+sword,"\"playerTradedOnce\":1,"+sword,"\"enigma•summer•ally\":1,"+sword,"\"coinTraderRewardDataName\":\"BAO_OfferMead\""})Assert.Equal(0,Trader(set).GetInt("bao731•decision"));
   Assert.Equal(0,Trader(sword,w=>w["recipes"]=new JArray()).GetInt("bao731•decision"));
   ZDO z=Trader("\"coinTraderRewardDataName\":\"BAO_OfferHelmet•v1\"");int q=z.GetInt("bao731•quality"),t=z.GetInt("bao731•temper");float basic=1000+(q-1)*200,target=Math.Max(basic,4000+2*(q-1)*200);
   Assert.InRange(q,1,4);Assert.Equal(Plugin.Data.Equipment[z.GetString("bao731•prefab")].Reward,z.GetString("coinTraderRewardDataName"));Assert.EndsWith(" · durability "+(basic+(target-basic)*(t==1?0.25f:t==2?0.5f:1f)),z.GetString("bao731•label"));
  }
  /// <summary>
  /// A client saves nothing. Peer 300's three lines yield one saved report and one wait
  /// acknowledgement. A line from 301 through 300's character is not saved. The long line becomes
  /// 498 a's, a space and b: 500 characters, flagged truncated. Of 121 peers with one report each,
  /// the 121st is refused. The global queue is emptied by reflection before and after, so the cap
  /// doesn't affect other tests.
  /// </summary>
  [Fact] public void Reports_are_spaced_capped_cut_cleaned_and_taken_only_from_the_own_character_on_the_server(){
   Play("[{\"do\":\"say\",\"peer\":1,\"text\":\"bug on a client\"}]",edit:w=>{w["server"]=false;w["uid"]=2;w["peers"]=JArray.Parse("[{\"m_uid\":1}]");});Assert.Empty(Reports());
   Play("[{\"do\":\"say\",\"peer\":300,\"text\":\"bug one\"},{\"at\":1,\"do\":\"say\",\"peer\":300,\"text\":\"bug one\"},{\"at\":1.5,\"do\":\"say\",\"peer\":300,\"text\":\"bug two\"},{\"at\":2,\"do\":\"say\",\"peer\":301,\"via\":300,\"text\":\"bug not mine\"},{\"at\":2.5,\"do\":\"say\",\"peer\":301,\"text\":\"bug "+new string('a',498)+"\\tb"+new string('c',100)+"\"}]",edit:w=>w["peers"]=JArray.Parse("[{\"m_uid\":300,\"m_playerID\":1},{\"m_uid\":301,\"m_playerID\":2}]"));
   JObject[] saved=Reports().Select(JObject.Parse).ToArray();Assert.Equal("one",(string)saved[0]["message"]);Assert.Equal(new string('a',498)+" b",(string)saved[1]["message"]);Assert.True((bool)saved[1]["truncated"]);
   Assert.Equal(new[]{"BAO_Beta_ReportAck(Bug report saved: "+saved[0]["report_id"]+")","BAO_Beta_ReportAck(Please wait 10 seconds between bug reports.)"},Sent(300));Assert.Equal(new[]{"BAO_Beta_ReportAck(Bug report saved: "+saved[1]["report_id"]+" (first 500 characters))"},Sent(301));
   Queue<DateTimeOffset> global=(Queue<DateTimeOffset>)typeof(Plugin).GetField("GlobalReports",BindingFlags.NonPublic|BindingFlags.Static).GetValue(null);global.Clear();
   Play(new JArray(Enumerable.Range(1000,121).Select(n=>new JObject{["do"]="say",["peer"]=n,["text"]="bug "+n})).ToString(),edit:w=>w["peers"]=new JArray(Enumerable.Range(1000,121).Select(n=>new JObject{["m_uid"]=n})));global.Clear();
   Assert.StartsWith("BAO_Beta_ReportAck(Bug report saved",Sent(1119).Single());Assert.Equal("BAO_Beta_ReportAck(The report log is busy. Please try again in one minute.)",Sent(1120).Single());
  }
  /// <summary>
  /// Used as a Harmony prefix, so the patched method throws before its body runs.
  /// </summary>
  static void Throw(){throw new InvalidOperationException();}
  /// <summary>
  /// Entries carrying the native schema flag or the paid flag keep their reward name. With Write
  /// made to throw (patched last, after any other prefixes), the entry must keep the very same
  /// dictionary instances it started with.
  /// </summary>
  [Fact] public void Expand_World_Prefabs_entries_marked_native_or_paid_keep_their_data_and_a_throwing_write_gets_its_entry_back(){
   foreach(string flag in new[]{"enigma•coinOffer•schema","playerTradedOnce"})Assert.Equal("BAO_OfferHelmet•v1",Play("[{\"do\":\"trader\",\"prefab\":\"BAO_CoinTrader\",\"x\":2500,\"ewp\":true,\"set\":{\"coinTraderRewardDataName\":\"BAO_OfferHelmet•v1\",\"CoinTrader\":1,\""+flag+"\":1}}]").Traders[0].GetString("coinTraderRewardDataName"));
   Data.ResolvedDataEntry entry=new Data.ResolvedDataEntry();entry.Strings[ZDO.Hash("coinTraderRewardDataName")]="BAO_OfferHelmet•v1";entry.Ints[ZDO.Hash("CoinTrader")]=1;var strings=entry.Strings;var ints=entry.Ints;
   Harmony harmony=new Harmony("tests.throwing-write");harmony.Patch(AccessTools.Method(typeof(Data.ResolvedDataEntry),"Write"),new HarmonyMethod(typeof(PluginTests),nameof(Throw)){priority=Priority.Last});
   try{Assert.Throws<InvalidOperationException>(()=>entry.Write(new ZDO{m_uid=new ZDOID(1,1),m_prefab=ZDO.Hash("BAO_CoinTrader"),m_owner=1}));}finally{harmony.UnpatchAll(harmony.Id);}
   Assert.Same(strings,entry.Strings);Assert.Same(ints,entry.Ints);
  }
 }
}
