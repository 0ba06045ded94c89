// Stand-in for the BepInEx loader: the plugin attributes, its paths, logging, the plugin base class
// and a working config file of [Section] and Key = Value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin:Attribute
{
  public readonly string GUID,Name;
  /// <summary>
  /// The version argument is dropped here, whereas BepInEx keeps it as the plugin's Version.
  /// </summary>
  public BepInPlugin(string guid,string name,string version){GUID=guid;Name=name;}
}
[AttributeUsage(AttributeTargets.Class,AllowMultiple=true)]
public sealed class BepInProcess:Attribute { public BepInProcess(string processName){} }
/// <summary>Set by the host before any plugin loads.</summary>
public static class Paths { public static string ManagedPath,ConfigPath; }
public sealed class PluginInfo { public string Location; }
}

namespace BepInEx.Logging
{
public sealed class ManualLogSource
{
  readonly string source;
  public ManualLogSource(string source){this.source=source;}
  void Log(string level,object data){Console.WriteLine("["+level+":"+source+"] "+data);}
  public void LogInfo(object data){Log("Info",data);}
  public void LogWarning(object data){Log("Warning",data);}
  public void LogError(object data){Log("Error",data);}
}
}

namespace BepInEx.Unity.Mono
{
public abstract class BaseUnityPlugin:MonoBehaviour
{
  public readonly PluginInfo Info; public readonly ConfigFile Config; protected readonly ManualLogSource Logger;
  protected BaseUnityPlugin()
  {
    var plugin=GetType().GetCustomAttribute<BepInPlugin>();
    Info=new PluginInfo{Location=GetType().Assembly.Location};Logger=new ManualLogSource(plugin.Name);
    Config=new ConfigFile(Path.Combine(Paths.ConfigPath,plugin.GUID+".cfg"));
  }
}
}

namespace BepInEx.Configuration
{
public sealed class ConfigFile
{
  readonly List<ConfigEntryBase> entries=new List<ConfigEntryBase>();
  public readonly string ConfigFilePath;
  public ConfigFile(string path){ConfigFilePath=path;}
  public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description){return Bind(section,key,defaultValue,new ConfigDescription(description));}
  /// <summary>The file's value wins over the default; the file is then written with every bound entry.</summary>
  public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,ConfigDescription description)
  {
    // Binding the same section and key again adds a second entry here, whereas BepInEx returns the
    // existing entry.
    var e=new ConfigEntry<T>(section,key,defaultValue,description.Description);entries.Add(e);Read(e);
    var lines=new List<string>();string last=null;
    foreach(var x in entries){if(x.Section!=last)lines.Add("["+(last=x.Section)+"]");lines.Add("## "+x.Description);lines.Add(x.Key+" = "+x.Text);}
    Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));File.WriteAllLines(ConfigFilePath,lines);
    return e;
  }
  public void Reload(){foreach(var e in entries)Read(e);}
  void Read(ConfigEntryBase e)
  {
    if(!File.Exists(ConfigFilePath))return; string section=null;
    foreach(var raw in File.ReadAllLines(ConfigFilePath))
    {
      var l=raw.Trim();int i=l.IndexOf('=');
      if(l.StartsWith("["))section=l.Trim('[',']');
      else if(i>0 && section==e.Section && l.Substring(0,i).Trim()==e.Key)e.Parse(l.Substring(i+1).Trim());
    }
  }
}
public abstract class ConfigEntryBase
{
  public readonly string Section,Key,Description;
  protected ConfigEntryBase(string section,string key,string description){Section=section;Key=key;Description=description;}
  internal abstract string Text{get;}
  internal abstract void Parse(string text);
}
public sealed class ConfigEntry<T>:ConfigEntryBase
{
  /// <summary>
  /// Value is a plain field here, whereas in BepInEx it is a property whose setter raises
  /// SettingChanged.
  /// </summary>
  public T Value;
  internal ConfigEntry(string section,string key,T value,string description):base(section,key,description){Value=value;}
  internal override string Text{get{return Convert.ToString(Value,CultureInfo.InvariantCulture);}}
  /// <summary>A value that does not parse is ignored and the entry keeps what it had.</summary>
  internal override void Parse(string text){try{Value=(T)Convert.ChangeType(text,typeof(T),CultureInfo.InvariantCulture);}catch(FormatException){}}
}
public sealed class ConfigDescription
{
  public readonly string Description;
  /// <summary>
  /// acceptableValues is ignored here, so values are never clamped to a range as they are in
  /// BepInEx.
  /// </summary>
  public ConfigDescription(string description,object acceptableValues=null){Description=description;}
}
public sealed class AcceptableValueRange<T> { public AcceptableValueRange(T minValue,T maxValue){} }
}
