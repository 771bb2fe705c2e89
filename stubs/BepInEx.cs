// Stand-in for BepInEx: the plug-in attributes, BaseUnityPlugin with its logger and Info, Paths, and
// a loader that does the chainloader's part for one plug-in DLL.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx {
 [AttributeUsage(AttributeTargets.Class)] public sealed class BepInPlugin:Attribute{public readonly string Name;public BepInPlugin(string guid,string name,string version){Name=name;}}
 [AttributeUsage(AttributeTargets.Class,AllowMultiple=true)] public sealed class BepInDependency:Attribute{public enum DependencyFlags{HardDependency=1,SoftDependency=2}public BepInDependency(string guid,DependencyFlags flags){}}
 public sealed class PluginInfo{public string Location{get;internal set;}}
 public static class Paths{public static string BepInExRootPath{get;set;}}
 /// <summary>
 /// Info.Location is the DLL that the loader is loading, known before Awake.
 /// </summary>
 public abstract class BaseUnityPlugin:MonoBehaviour{internal static string loading;public PluginInfo Info{get;}protected Logging.ManualLogSource Logger{get;}
  protected BaseUnityPlugin(){Info=new PluginInfo{Location=loading};Logger=new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);}
 }
}
namespace BepInEx.Bootstrap {
 public static class Chainloader{
  /// <summary>
  /// The DLL's BepInPlugin type goes onto a new GameObject. When its Awake throws, the object is
  /// destroyed and the error goes to the caller: that plug-in is not loaded.
  /// </summary>
  public static BaseUnityPlugin Load(string dll){Type type=Assembly.LoadFrom(dll).GetTypes().First(t=>t.GetCustomAttribute<BepInPlugin>()!=null);GameObject go=new GameObject(type.FullName);BaseUnityPlugin.loading=Path.GetFullPath(dll);try{return (BaseUnityPlugin)go.AddComponent(type);}catch{UnityEngine.Object.Destroy(go);throw;}}
 }
}
namespace BepInEx.Logging {
 public sealed class ManualLogSource{readonly string source;public ManualLogSource(string source){this.source=source;}
  public void LogInfo(object data)=>Log("Info",data);public void LogWarning(object data)=>Log("Warning",data);public void LogError(object data)=>Log("Error",data);
  void Log(string level,object data)=>Console.WriteLine("["+level.PadRight(7)+":"+source+"] "+data);
 }
}
