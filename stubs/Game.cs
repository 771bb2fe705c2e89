// Stand-in for the game server's classes that the plug-in calls, with what the host example needs to
// drive them. Biomes are a plain rule of rings around the world's centre: each 1000 m outwards is
// the next biome, Meadows first and DeepNorth eighth; beyond is Ocean.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class ObjectDB:MonoBehaviour{public static ObjectDB instance;public List<GameObject> m_items=new List<GameObject>();public List<Recipe> m_recipes=new List<Recipe>();void Awake(){instance=this;}public GameObject GetItemPrefab(string name)=>m_items.FirstOrDefault(x=>x&&x.name==name);}
public class ZNetScene:MonoBehaviour{public static ZNetScene instance;public List<GameObject> m_prefabs=new List<GameObject>();void Awake(){instance=this;}public GameObject GetPrefab(int hash)=>m_prefabs.FirstOrDefault(x=>x&&ZDO.Hash(x.name)==hash);}
public class Recipe:UnityEngine.Object{public bool m_enabled=true;public ItemDrop m_item;public Piece.Requirement[] m_resources;}
public class Piece{public class Requirement{public ItemDrop m_resItem;}}
public class Smelter:MonoBehaviour{public class ItemConversion{public ItemDrop m_from,m_to;}public List<ItemConversion> m_conversion=new List<ItemConversion>();}
public class StatusEffect:UnityEngine.Object{}
public class NpcTalk:MonoBehaviour{}
public class ItemDrop:MonoBehaviour{public ItemData m_itemData=new ItemData();
 public class ItemData{public SharedData m_shared=new SharedData();public int m_stack=1,m_quality=1;public GameObject m_dropPrefab;
  /// <summary>
  /// The copy shares its SharedData, as the game's does.
  /// </summary>
  public ItemData Clone()=>(ItemData)MemberwiseClone();
  public float GetMaxDurability()=>m_shared.m_maxDurability+(m_quality-1)*m_shared.m_durabilityPerLevel;
  public enum ItemType{Material,Consumable,OneHandedWeapon,TwoHandedWeapon,TwoHandedWeaponLeft,Bow,Helmet,Chest,Legs,Shoulder,Trophy}
  public class SharedData{public string m_name;public ItemType m_itemType;public int m_maxStackSize=1,m_maxQuality=1;public bool m_useDurability;public float m_maxDurability,m_durabilityPerLevel,m_food,m_foodStamina,m_foodEitr;public StatusEffect m_consumeStatusEffect;}
 }
}
public readonly record struct ZDOID(long UserID,uint ID){public override string ToString()=>UserID+":"+ID;}
/// <summary>
/// Values live under int keys, by type. A by-name get or set hashes the name as the game does, and
/// every string or int write, by name or by key, goes through Set(int,string) or Set(int,int,bool).
/// </summary>
public class ZDO{public ZDOID m_uid;public long m_owner;public int m_prefab;public Vector3 m_position;readonly Dictionary<int,string> strings=new Dictionary<int,string>();readonly Dictionary<int,int> ints=new Dictionary<int,int>();readonly Dictionary<int,long> longs=new Dictionary<int,long>();readonly Dictionary<int,float> floats=new Dictionary<int,float>();
 /// <summary>
 /// The game's key hash: two djb2-style accumulators take alternate characters and stop at a NUL.
 /// </summary>
 public static int Hash(string s){int h1=5381,h2=h1;for(int i=0;i<s.Length&&s[i]!=0;i+=2){h1=((h1<<5)+h1)^s[i];if(i==s.Length-1||s[i+1]==0)break;h2=((h2<<5)+h2)^s[i+1];}return h1+h2*1566083941;}
 public int GetPrefab()=>m_prefab;public Vector3 GetPosition()=>m_position;public long GetOwner()=>m_owner;public bool IsOwner()=>ZNet.instance&&m_owner==ZNet.instance.m_uid;
 public int GetInt(string name,int defaultValue=0)=>ints.TryGetValue(Hash(name),out int v)?v:defaultValue;
 public long GetLong(string name,long defaultValue=0)=>longs.TryGetValue(Hash(name),out long v)?v:defaultValue;
 public string GetString(string name,string defaultValue="")=>strings.TryGetValue(Hash(name),out string v)?v:defaultValue;
 public void Set(string name,string value)=>Set(Hash(name),value);
 public void Set(string name,int value)=>Set(Hash(name),value,false);
 public void Set(string name,long value)=>longs[Hash(name)]=value;
 public void Set(string name,float value)=>floats[Hash(name)]=value;
 public void Set(int hash,string value){strings[hash]=value;}
 public void Set(int hash,int value,bool okForNotOwner=false){ints[hash]=value;}
}
public class ZNetView:MonoBehaviour{public ZDO m_zdo;public bool IsValid()=>m_zdo!=null;public ZDO GetZDO()=>m_zdo;public bool IsOwner()=>m_zdo!=null&&m_zdo.IsOwner();}
/// <summary>
/// Awake makes the inventory; AddDefaultItems puts in m_defaultItems; Load reads the crate's ZDO and
/// says whether there was one; every change of the inventory calls OnContainerChanged.
/// </summary>
public class Container:MonoBehaviour{public List<ItemDrop.ItemData> m_defaultItems=new List<ItemDrop.ItemData>();Inventory m_inventory;
 void Awake(){m_inventory=new Inventory(8,OnContainerChanged);}
 public bool Load(){ZNetView view=GetComponent<ZNetView>();return view&&view.IsValid();}
 public void AddDefaultItems(){foreach(ItemDrop.ItemData item in m_defaultItems)m_inventory.AddItem(item.Clone());}
 public void OnContainerChanged(){}
 public Inventory GetInventory()=>m_inventory;
}
public class Inventory{public int m_slots;readonly Action changed;readonly List<ItemDrop.ItemData> items=new List<ItemDrop.ItemData>();public Inventory(int slots,Action changed){m_slots=slots;this.changed=changed;}
 public List<ItemDrop.ItemData> GetAllItems()=>items;public int GetEmptySlots()=>m_slots-items.Count;
 public bool AddItem(ItemDrop.ItemData item){if(GetEmptySlots()<1)return false;items.Add(item);changed();return true;}
 public void RemoveItem(ItemDrop.ItemData item){if(items.Remove(item))changed();}
}
public class Heightmap{public enum Biome{None,Meadows,BlackForest,Swamp,Mountain,Plains,Mistlands,AshLands,DeepNorth,Ocean}}
public class WorldGenerator{public static WorldGenerator instance;public Heightmap.Biome GetBiome(Vector3 p){int ring=(int)(Math.Sqrt(p.x*p.x+p.z*p.z)/1000);return ring<8?(Heightmap.Biome)(ring+1):Heightmap.Biome.Ocean;}}
/// <summary>
/// Replaces each $token it has a translation for.
/// </summary>
public class Localization{public static Localization instance;public readonly Dictionary<string,string> m_translations=new Dictionary<string,string>();public string Localize(string text)=>Regex.Replace(text??"",@"\$\w+",m=>m_translations.TryGetValue(m.Value.Substring(1),out string t)?t:m.Value);}
public class ZNetPeer{public long m_uid;public ZDOID m_characterID;public long m_playerID;public string m_playerName;}
/// <summary>
/// On a client the one peer is the server.
/// </summary>
public class ZNet:MonoBehaviour{public static ZNet instance;public bool m_server=true;public long m_uid;public readonly List<ZNetPeer> m_peers=new List<ZNetPeer>();void Awake(){instance=this;}
 public bool IsServer()=>m_server;public ZNetPeer GetServerPeer()=>m_server?null:m_peers.FirstOrDefault();public ZNetPeer GetPeer(long uid)=>m_peers.FirstOrDefault(p=>p.m_uid==uid);
}
/// <summary>
/// A call to this node runs the registered handler; a call to a peer goes into that peer's outbox,
/// for the host to show. Receive runs an RPC that arrived from a peer.
/// </summary>
public class ZRoutedRpc{public static ZRoutedRpc instance;readonly long id;readonly Dictionary<string,Action<long,object[]>> handlers=new Dictionary<string,Action<long,object[]>>();public readonly Dictionary<long,List<string>> m_outbox=new Dictionary<long,List<string>>();public ZRoutedRpc(long id){this.id=id;}
 public void Register<T>(string name,Action<long,T> handler){handlers[name]=(sender,args)=>handler(sender,(T)args[0]);}
 public void InvokeRoutedRPC(long target,string method,params object[] args){if(target==id)Receive(id,method,args);else{if(!m_outbox.ContainsKey(target))m_outbox[target]=new List<string>();m_outbox[target].Add(method+"("+string.Join(", ",args)+")");}}
 public void Receive(long sender,string method,params object[] args){if(handlers.TryGetValue(method,out var handler))handler(sender,args);}
}
public class MessageHud{public enum MessageType{TopLeft=1,Center=2}}
public class Player:MonoBehaviour{public static Player m_localPlayer;public readonly List<string> m_shown=new List<string>();public void Message(MessageHud.MessageType type,string text){m_shown.Add(text);Console.WriteLine("[HUD "+type+"] "+text);}}
public class UserInfo{public string Name;}
/// <summary>
/// Shows the chat line that the peer said through this character.
/// </summary>
public class Talker:MonoBehaviour{public void RPC_Say(long sender,int ctype,UserInfo user,string text){Console.WriteLine("[chat "+sender+"] "+user.Name+": "+text);}}
