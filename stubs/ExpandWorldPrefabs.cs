// Stand-in for Expand World Prefabs' resolved data entry, whose Write puts its values into a ZDO,
// ints before strings.
using System.Collections.Generic;

namespace Data {
 public sealed class ResolvedDataEntry{public Dictionary<int,string> Strings=new Dictionary<int,string>();public Dictionary<int,int> Ints=new Dictionary<int,int>();
  public void Write(ZDO zdo){foreach(var pair in Ints)zdo.Set(pair.Key,pair.Value,false);foreach(var pair in Strings)zdo.Set(pair.Key,pair.Value);}
 }
}
