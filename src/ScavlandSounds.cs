/*
 * Watches enemy deaths in the game and plays announcer clips through the game's FMOD core system.
 * Harmony patches on the Health value setter catch the change from alive to zero and call
 * Plugin.Died. A projectile patch publishes a thread-static HitScope during its damage call, so
 * Died can tell whether the fatal hit was a headshot. Died keeps only player-credited kills of AI
 * and feeds them to AnnouncerCore, whose announcements wait in AnnouncementQueue with at most one
 * per group. Update polls the config file, stops everything outside active gameplay, and plays one
 * queued clip at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.Mono;
using FMOD;
using FMODUnity;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ScavlandSound
{
/// <summary>
/// Turns kill timestamps into announcements using three pieces of state: a combo chain of kills no
/// more than Window seconds apart, a spree count that resets on death, and a first-blood flag that
/// resets per session.
/// </summary>
internal sealed class AnnouncerCore
{
  /// <summary>
  /// Order matters: a tier's position in these arrays is what the chain or spree count indexes.
  /// </summary>
  static readonly string[] AllMulti={"doublekill","multikill","megakill","ultrakill","monsterkill","ludicrouskill","holyshit"}, AllSpree={"killingspree","rampage","dominating","unstoppable","godlike","wickedsick"};
  string[] multiSounds=AllMulti, spreeSounds=AllSpree; bool first=true;
  internal double Window=4d; internal bool Multi=true, Sprees=true, FirstBlood=true, Headshots=true, Melee=true;
  double last=double.NegativeInfinity; internal long Chain{get;private set;} internal long Spree{get;private set;}
  /// <summary>
  /// Narrows the tier lists to clips that actually loaded, so indexing cycles only over existing
  /// sounds; an empty result turns that announcement kind off.
  /// </summary>
  internal void SetAvailableSounds(Func<string,bool> available)
  {
    multiSounds=Array.FindAll(AllMulti,x=>available(x));
    spreeSounds=Array.FindAll(AllSpree,x=>available(x));
  }
  /// <summary>
  /// Setting last to negative infinity makes the next kill's gap infinite, so the chain restarts at
  /// 1.
  /// </summary>
  internal void BreakChain(){Chain=0;last=double.NegativeInfinity;}
  internal void Death(){BreakChain();Spree=0;}
  internal void NewSession(){Death();first=true;}
  internal List<Announcement> Kill(double now,bool headshot,bool melee)
  {
    var r=new List<Announcement>();
    // The now>=last check restarts the chain if time ever runs backwards. With Window 4, kills at
    // 10 and 13.5 give chain 2, and a kill at 18 restarts it at 1.
    Chain=now>=last && now-last<=Window?Chain+1:1; last=now;
    Spree++;
    // The flag is cleared even while FirstBlood is off, so turning it on mid-session announces
    // nothing until NewSession.
    if(first && FirstBlood)r.Add(new Announcement("firstblood","first",now)); first=false;
    // Chain 2 maps to index 0; with all seven tiers, chain 9 wraps back to index 0.
    if(Multi && Chain>=2 && multiSounds.Length>0)r.Add(new Announcement(multiSounds[(Chain-2)%multiSounds.Length],"multi",now));
    // Spree 5 maps to index 0 and 10 to index 1; with six tiers, spree 35 gives (7-1)%6=0 and
    // wraps.
    if(Sprees && Spree%5==0 && spreeSounds.Length>0)r.Add(new Announcement(spreeSounds[(Spree/5-1)%spreeSounds.Length],"spree",now));
    // Headshot wins over melee, and both share the "special" group, so the queue holds only one of
    // them.
    if(headshot && Headshots)r.Add(new Announcement("headshot","special",now));
    else if(melee && Melee)r.Add(new Announcement("humiliation","special",now));
    return r;
  }
}

/// <summary>
/// Silent hook context. A death notification from a previously damaged Health instance is never
/// promoted to headshot; the projectile damage body must have been active.
/// </summary>
internal sealed class HitScope<TTarget,TAttacker>:IDisposable
{
  /// <summary>
  /// Thread-static, so each thread has its own stack; every scope remembers the one it replaced, so
  /// nested damage calls restore the outer scope.
  /// </summary>
  [ThreadStatic] static HitScope<TTarget,TAttacker> current;
  readonly HitScope<TTarget,TAttacker> previous;
  internal readonly TTarget Target; internal readonly TAttacker Attacker; internal readonly bool Headshot;
  internal static HitScope<TTarget,TAttacker> Current{get{return current;}}
  internal HitScope(TTarget target,TAttacker attacker,bool headshot){Target=target;Attacker=attacker;Headshot=headshot;previous=current;current=this;}
  /// <summary>
  /// Restores only when this scope is on top; disposing out of order leaves current unchanged.
  /// </summary>
  public void Dispose(){if(ReferenceEquals(current,this))current=previous;}
}

[HarmonyPatch(typeof(Health),"CurrentValue",MethodType.Setter)]
internal static class DeathPatch
{
  /// <summary>
  /// __state records whether the Health was alive before the write, so only an alive-to-nonpositive
  /// change reports a death and repeated zero writes do not.
  /// </summary>
  static void Prefix(Health __instance,out bool __state){__state=false;try{__state=__instance.CurrentValue>0 && !__instance.IsDead;}catch(Exception ex){Plugin.Error(ex);}}
  static void Postfix(Health __instance,bool __state){try{if(__state && __instance.CurrentValue<=0 && Plugin.Instance!=null)Plugin.Instance.Died(__instance);}catch(Exception ex){Plugin.Error(ex);}}
}

[HarmonyPatch]
internal static class ProjectilePatch
{
  /// <summary>
  /// Picks the overload by its exact parameter list, the third parameter being a ref bool.
  /// </summary>
  static MethodBase TargetMethod(){return AccessTools.DeclaredMethod(typeof(ProjectileDamageDealer),"TryDealDamage",new[]{typeof(Collider2D),typeof(bool),typeof(bool).MakeByRefType()});}
  static void Prefix(ProjectileDamageDealer __instance,Collider2D col,bool isHeadshot,out HitScope<Health,GameObject> __state)
  {
    __state=null;
    // A scope is pushed even when the collider has no rigidbody or damageable; its null Target
    // then never matches in Died.
    try{var target=col!=null && col.attachedRigidbody!=null ? col.attachedRigidbody.GetComponent<IDamageable>():null;__state=new HitScope<Health,GameObject>(target!=null ? target.Health:null,__instance.Owner,isHeadshot);}catch(Exception ex){Plugin.Error(ex);}
  }
  /// <summary>
  /// A Harmony finalizer runs even if the original method throws, so the scope is always popped.
  /// </summary>
  static void Finalizer(HitScope<Health,GameObject> __state){if(__state!=null)__state.Dispose();}
}

/// <summary>
/// Holds pending announcements in arrival order with at most one per group.
/// </summary>
internal sealed class AnnouncementQueue
{
  readonly List<Announcement> waiting=new List<Announcement>();
  internal int Count{get{return waiting.Count;}}
  internal void Clear(){waiting.Clear();}
  internal void Add(Announcement value)
  {
    // Replacing in place keeps the slot's position. Queue [multi doublekill, spree] plus multi
    // multikill becomes [multi multikill, spree].
    var i=waiting.FindIndex(x=>x.Group==value.Group);
    if(i>=0)waiting[i]=value; else waiting.Add(value);
  }
  internal Announcement Next(double now)
  {
    while(waiting.Count>0)
    {
      var x=waiting[0]; waiting.RemoveAt(0);
      // Drops entries older than 8 seconds or stamped in the future, removing them as it scans.
      if(now>=x.At && now-x.At<=8) return x;
    }
    return null;
  }
  internal static string Resolve(string sound,Func<string,bool> available)
  {
    return available(sound)?sound:null;
  }
}

internal sealed class Announcement { internal readonly string Sound,Group;internal readonly double At;internal Announcement(string sound,string group,double at){Sound=sound;Group=group;At=at;} }

[BepInPlugin(Id,"ScavlandSound","0.1.1")]
[BepInProcess("Scavland.exe")]
public sealed class Plugin:BaseUnityPlugin
{
  /// <summary>
  /// Compared with the dashless uppercase hex SHA-256 of the game's Assembly-CSharp.dll.
  /// </summary>
  const string Id="com.brivolor.sound",ExpectedHash="059A9D4A801B4DE2B1659A6D98A0BD24651CD8B5EF57C8CA034EACECA9DB0EC5";
  internal static Plugin Instance;
  readonly AnnouncerCore counter=new AnnouncerCore();
  readonly AnnouncementQueue queue=new AnnouncementQueue();
  readonly Dictionary<string,Sound> sounds=new Dictionary<string,Sound>();
  /// <summary>
  /// Real time that ignores Time.timeScale; every announcement time and playback deadline uses this
  /// clock.
  /// </summary>
  readonly Stopwatch clock=Stopwatch.StartNew();
  Harmony harmony;Channel channel;
  ConfigEntry<bool> enabledSetting,multiSetting,spreeSetting,firstSetting,headSetting,meleeSetting;
  ConfigEntry<float> volumeSetting,windowSetting;
  DateTime settingsStamp;
  double nextSettings,nextAudio,playbackDeadline;
  bool ready,subscribed,audioReady,wasActive,errorReported;string run;
  internal double Now{get{return clock.Elapsed.TotalSeconds;}}
  void Awake()
  {
    base.useGUILayout=false; Instance=this;
    try
    {
      // BitConverter gives dash-separated uppercase pairs, so removing the dashes matches the
      // constant. A mismatch throws before any patching, leaving ready false so Update does
      // nothing.
      using(var sha=SHA256.Create())using(var fs=File.OpenRead(Path.Combine(Paths.ManagedPath,"Assembly-CSharp.dll"))) if(BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","")!=ExpectedHash) throw new InvalidOperationException("Unsupported Scavland build; no hooks installed.");
      enabledSetting=Config.Bind("Audio","Enabled",true,"Enable announcer. Changes apply live.");
      volumeSetting=Config.Bind("Audio","Volume",70f,new ConfigDescription("Announcer volume in percent, independent of other game sounds.",new AcceptableValueRange<float>(0f,100f)));
      windowSetting=Config.Bind("Combo","WindowSeconds",4f,new ConfigDescription("Maximum real seconds between consecutive kills. Pause/loading breaks the chain.",new AcceptableValueRange<float>(0.5f,30f)));
      multiSetting=Config.Bind("Combo","Enabled",true,"Announce consecutive kills.");
      spreeSetting=Config.Bind("Spree","Enabled",true,"Announce every five kills in one life; cycle through available tiers.");
      firstSetting=Config.Bind("Special","FirstBlood",true,"First player kill after starting/loading a game.");
      headSetting=Config.Bind("Special","Headshot",true,"Fatal projectile headshots only.");
      meleeSetting=Config.Bind("Special","Humiliation",true,"Fatal slash/Eliminate. Requires optional humiliation.wav.");
      ReadSettings();
      harmony=new Harmony(Id);harmony.PatchAll(typeof(Plugin).Assembly);
      PlayerHealth.OnPlayerDeath+=OnDeath;SceneManager.activeSceneChanged+=OnScene;
      GameManager.OnBeforeGameLoaded+=NewSession;GameManager.OnBeforeNewGameLoaded+=NewSession;subscribed=true;
      ready=true;Logger.LogInfo("ScavlandSound 0.1.1 ready. In-game FMOD audio; live volume and combo window in Control Panel.");
    }
    catch(Exception ex){if(harmony!=null)harmony.UnpatchSelf();Logger.LogError("ScavlandSound disabled: "+ex);}
  }
  void ReadSettings()
  {
    // Clamps again because hand edits to the file can bypass the declared range; NaN or infinity
    // falls back to 4 seconds.
    float w=windowSetting.Value;counter.Window=float.IsNaN(w)||float.IsInfinity(w)?4:Math.Max(.5,Math.Min(30,w));
    counter.Multi=multiSetting.Value;counter.Sprees=spreeSetting.Value;
    counter.FirstBlood=firstSetting.Value;counter.Headshots=headSetting.Value;counter.Melee=meleeSetting.Value;
    // The stamp is taken after reading, so Update reloads only on later writes to the file.
    settingsStamp=File.GetLastWriteTimeUtc(Config.ConfigFilePath);
    // Disabling or muting drops queued announcements as well as the current clip.
    if(!enabledSetting.Value || Volume()<=0)StopAudio();
    else if(channel.hasHandle())channel.setVolume(Volume());
  }
  /// <summary>
  /// Converts percent to 0–1, so 70 becomes 0.7; invalid values fall back to 0.7.
  /// </summary>
  float Volume(){float v=volumeSetting.Value;return float.IsNaN(v)||float.IsInfinity(v)?0.7f:Mathf.Clamp01(v/100);}
  bool Playing()
  {return ready&&TrueSingleton<GameManager>.Instance!=null&&TrueSingleton<GameManager>.Instance.IsCurrentSceneGameplay
    &&!GameManager.IsLoadingGame&&!Backend.SceneLoading.SceneLoader.IsLoadingScene&&!GameManager.IsGamePaused&&Time.timeScale>0;}
  /// <summary>
  /// A new non-empty run id resets the session; since run starts null, the first id seen also
  /// resets.
  /// </summary>
  void SyncRun(){string id=SaveManager.CurrentRunId;if(!string.IsNullOrEmpty(id)&&id!=run){NewSession();run=id;}}
  /// <summary>
  /// Clearing run makes the next SyncRun reset once more and then record the current id.
  /// </summary>
  void NewSession(){counter.NewSession();StopAudio();run=null;}
  void OnDeath(){counter.Death();StopAudio();}
  void OnScene(Scene before,Scene after){counter.BreakChain();StopAudio();}
  void StopAudio(){queue.Clear();StopChannel();}
  void StopChannel(){if(channel.hasHandle()){channel.stop();channel.clearHandle();}playbackDeadline=0;}
  internal static void Error(Exception ex)
  {
    if(Instance==null||Instance.errorReported)return;
    Instance.errorReported=true;Instance.Logger.LogError("ScavlandSound observer error (repeats suppressed): "+ex);
  }
  internal void Died(Health health)
  {
    // A player death ends the chain and the spree; isPlayer also covers player health that isn't a
    // PlayerHealth.
    if(health is PlayerHealth || health.isPlayer){OnDeath();return;}
    if(!Playing())return;
    // Loads clips before Kill runs, so the tier lists already reflect which sounds exist.
    if(!audioReady)LoadAudio();
    GameObject attacker=health.LastAttacker;
    var killer=attacker!=null ? attacker.GetComponentInParent<PlayerController>():null;
    // Counts only when the last attacker sits under a PlayerController that is still alive.
    if(killer==null || killer.Health==null || killer.Health.CurrentValue<=0)return;
    var ai=health.GetComponentInParent<SimpleAI>();
    // Searches up from the Health first, then down from its Owner; deaths without a SimpleAI are
    // ignored.
    if(ai==null && health.Owner!=null)ai=health.Owner.GetComponentInChildren<SimpleAI>();
    if(ai==null)return;
    SyncRun();
    var hit=HitScope<Health,GameObject>.Current;
    // True only while the dying Health and its LastAttacker match the active projectile scope,
    // meaning the death happened inside that damage call.
    bool headshot=hit!=null && hit.Target==health && hit.Attacker==attacker && hit.Headshot;
    bool melee=health.LastDamageType==DamageType.Slash || health.LastDamageWasStealthKill;
    // Counters advance even while disabled or muted; only queueing is skipped.
    foreach(var a in counter.Kill(Now,headshot,melee))if(enabledSetting.Value&&Volume()>0)queue.Add(a);
  }
  void LoadAudio()
  {
    FMOD.System core=RuntimeManager.CoreSystem;
    string dir=Path.Combine(Path.GetDirectoryName(Info.Location),"Sounds");
    // These names must match the tier and special names AnnouncerCore produces.
    string[] names={"doublekill","multikill","megakill","ultrakill","monsterkill","ludicrouskill","holyshit","killingspree","rampage","dominating","unstoppable","godlike","wickedsick","firstblood","headshot","humiliation"};
    foreach(string name in names)
    {
      string path=Path.Combine(dir,name+".wav");
      if(sounds.ContainsKey(name))continue; if(!File.Exists(path)){Logger.LogWarning("Missing announcer sound: "+name+".wav");continue;}
      Sound s;RESULT r=core.createSound(path,MODE.LOOP_OFF|MODE._2D,out s);
      if(r==RESULT.OK)sounds.Add(name,s);else Logger.LogWarning("Cannot load "+name+": "+r);
    }
    counter.SetAvailableSounds(sounds.ContainsKey);
    // Set only after the loop completes, so Update retries every five seconds only if loading
    // threw partway; the ContainsKey skip keeps retries from reloading sounds already in the
    // dictionary.
    audioReady=true;Logger.LogInfo("Loaded "+sounds.Count+"/"+names.Length+" announcer sounds. Available combo/spree tiers loop from the beginning; missing clips are skipped.");
  }
  void Update()
  {
    if(!ready)return;
    try
    {
      double now=Now;
      if(now>=nextSettings)
      {
        nextSettings=now+.5;
        // Reload reads the file back into the config entries before ReadSettings applies them.
        if(File.GetLastWriteTimeUtc(Config.ConfigFilePath)!=settingsStamp){Config.Reload();ReadSettings();}
      }

      bool active=Playing();
      if(!active)
      {
        // Leaving gameplay breaks the chain once, on the transition, but keeps the spree.
        if(wasActive)counter.BreakChain();
        StopAudio();wasActive=false;return;
      }
      wasActive=true;
      SyncRun();
      if(!audioReady&&now>=nextAudio){nextAudio=now+5;LoadAudio();}
      if(!audioReady||!enabledSetting.Value||Volume()<=0){StopAudio();return;}
      bool busy=false;
      // Waits while a clip plays. The deadline of clip length plus one second bounds the wait if a
      // channel keeps reporting it is playing.
      if(channel.hasHandle()&&channel.isPlaying(out busy)==RESULT.OK&&busy&&now<playbackDeadline)return;
      StopChannel();
      Announcement a;
      while((a=queue.Next(now))!=null)
      {
        string clip=AnnouncementQueue.Resolve(a.Sound,sounds.ContainsKey);
        if(clip==null)continue;
        FMOD.System core=RuntimeManager.CoreSystem;
        // Started paused so loop mode and volume are applied before anything is heard.
        RESULT r=core.playSound(sounds[clip],default(ChannelGroup),true,out channel);
        if(r!=RESULT.OK){Logger.LogWarning("Announcer playback failed: "+r);continue;}
        uint length;
        // If any step fails, that channel is stopped and the next queued announcement is tried.
        if(sounds[clip].getLength(out length,TIMEUNIT.MS)!=RESULT.OK || length==0 ||
           channel.setMode(FMOD.MODE.LOOP_OFF)!=RESULT.OK ||
           channel.setVolume(Volume())!=RESULT.OK || channel.setPaused(false)!=RESULT.OK)
        { StopChannel();continue; }
        // A 1500 ms clip started at 20 s gives a deadline of 22.5 s.
        playbackDeadline=now+length/1000d+1;break;
      }
    }
    catch(Exception ex){StopAudio();Error(ex);}
  }
  void OnDestroy()
  {
    // Clearing ready first keeps Update from starting playback during teardown.
    ready=false;StopAudio();
    if(subscribed)
    {
      PlayerHealth.OnPlayerDeath-=OnDeath;SceneManager.activeSceneChanged-=OnScene;
      GameManager.OnBeforeGameLoaded-=NewSession;GameManager.OnBeforeNewGameLoaded-=NewSession;
    }
    if(harmony!=null)harmony.UnpatchSelf();
    // Sounds are released after unpatching, so no further Died call can load or play them.
    foreach(var s in sounds.Values)s.release();sounds.Clear();
    if(Instance==this)Instance=null;
  }
}
}
