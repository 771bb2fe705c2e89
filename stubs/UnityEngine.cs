// Stand-in for Unity (UnityEngine): only what the plug-in and its host example call. Objects and
// components live in plain lists; Time.Step is the frame loop that the host drives, and it steps
// the coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
 public class Object{bool destroyed;public virtual string name{get;set;}
  /// <summary>
  /// False for null and for a destroyed object, as Unity's own test is.
  /// </summary>
  public static implicit operator bool(Object o)=>!(o is null)&&!o.destroyed;
  /// <summary>
  /// A GameObject takes its components with it, and each component runs its OnDestroy.
  /// </summary>
  public static void Destroy(Object o){if(!o)return;o.destroyed=true;if(o is GameObject g)foreach(Component c in g.components.ToArray())Destroy(c);else if(o is Component c){c.gameObject.components.Remove(c);Call(c,"OnDestroy");}}
  internal static void Call(object o,string method){MethodInfo m=o.GetType().GetMethod(method,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);if(m!=null)m.Invoke(o,BindingFlags.DoNotWrapExceptions,null,null,null);}
 }
 public class GameObject:Object{internal readonly List<Component> components=new List<Component>();public readonly Transform transform=new Transform();
  public GameObject(string name){this.name=name;}
  public T GetComponent<T>()=>components.OfType<T>().FirstOrDefault();
  public T AddComponent<T>()where T:Component=>(T)AddComponent(typeof(T));
  /// <summary>
  /// Runs the new component's Awake at once, private or not, as Unity does.
  /// </summary>
  public Component AddComponent(Type type){Component c=(Component)Activator.CreateInstance(type,true);c.gameObject=this;components.Add(c);Call(c,"Awake");return c;}
 }
 public class Component:Object{public GameObject gameObject{get;internal set;}public Transform transform=>gameObject.transform;public override string name{get=>gameObject.name;set=>gameObject.name=value;}public T GetComponent<T>()=>gameObject.GetComponent<T>();}
 public class MonoBehaviour:Component{public void StartCoroutine(IEnumerator routine){Time.Resume(this,routine);}}
 public class Transform{public Vector3 position;}
 public struct Vector3{public float x,y,z;public Vector3(float x,float y,float z){this.x=x;this.y=y;this.z=z;}}
 public sealed class WaitForSeconds{internal readonly float seconds;public WaitForSeconds(float seconds){this.seconds=seconds;}}
 /// <summary>
 /// time moves only in Step, one frame: each coroutine whose wait is over runs on to its next
 /// yield, and one whose owner is destroyed stops.
 /// </summary>
 public static class Time{public static float time{get;private set;}static readonly List<(MonoBehaviour owner,IEnumerator routine,float wake)> running=new List<(MonoBehaviour,IEnumerator,float)>();
  internal static void Resume(MonoBehaviour owner,IEnumerator routine){if(owner&&routine.MoveNext())running.Add((owner,routine,time+(routine.Current is WaitForSeconds w?w.seconds:0f)));}
  public static void Step(float seconds){time+=seconds;foreach(var c in running.ToArray()){if(!c.owner)running.Remove(c);else if(time>=c.wake){running.Remove(c);Resume(c.owner,c.routine);}}}
 }
}
