// Stand-in for the Unity engine: game objects holding components in a hierarchy, the messages the
// engine sends them (Awake on AddComponent, others through SendMessage), time and scenes.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
public sealed class GameObject
{
  readonly List<Component> components=new List<Component>();readonly List<GameObject> children=new List<GameObject>();readonly GameObject parent;
  public GameObject(GameObject parent=null){this.parent=parent;if(parent!=null)parent.children.Add(this);}
  public T AddComponent<T>() where T:Component,new(){var c=new T{gameObject=this};components.Add(c);Send(c,"Awake");return c;}
  /// <summary>Runs the named method on every component that has one, as the engine does.</summary>
  public void SendMessage(string methodName){foreach(var c in components.ToArray())Send(c,methodName);}
  /// <summary>
  /// A component without the method is skipped silently, whereas Unity's SendMessage logs an error
  /// when no receiver is found.
  /// </summary>
  static void Send(Component c,string methodName){var m=c.GetType().GetMethod(methodName,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,Type.EmptyTypes);if(m!=null)m.Invoke(c,null);}
  public T GetComponent<T>(){foreach(var c in components)if(c is T t)return t;return default(T);}
  public T GetComponentInParent<T>(){for(var g=this;g!=null;g=g.parent){var c=g.GetComponent<T>();if(c!=null)return c;}return default(T);}
  public T GetComponentInChildren<T>(){var c=GetComponent<T>();foreach(var g in children)if(c==null)c=g.GetComponentInChildren<T>();return c;}
}
public class Component
{
  public GameObject gameObject{get;internal set;}
  public T GetComponent<T>(){return gameObject.GetComponent<T>();}
  public T GetComponentInParent<T>(){return gameObject.GetComponentInParent<T>();}
}
public class MonoBehaviour:Component { public bool useGUILayout=true; }
public sealed class Rigidbody2D:Component {}
public sealed class Collider2D:Component { public Rigidbody2D attachedRigidbody{get{return GetComponentInParent<Rigidbody2D>();}} }
public static class Mathf { public static float Clamp01(float value){return value<0?0:value>1?1:value;} }
public static class Time { public static float timeScale=1; }
}

namespace UnityEngine.SceneManagement
{
public struct Scene {}
public static class SceneManager
{
  public static event Action<Scene,Scene> activeSceneChanged;
  /// <summary>
  /// Fires activeSceneChanged at once with empty scenes, whereas Unity completes the load on the
  /// next frame.
  /// </summary>
  public static void LoadScene(string sceneName){if(activeSceneChanged!=null)activeSceneChanged(new Scene(),new Scene());}
}
}
