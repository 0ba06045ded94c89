// The plugin's tests on the host stand-ins: the start's refusal, then each job begun behind the build
// check, then the rules the jobs rest on. They run one at a time: the stand-ins' state is static.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly:CollectionBehavior(DisableTestParallelization=true)]

namespace ScavlandSound
{
public sealed class PluginTests:IDisposable
{
  /// <summary>
  /// Id is read from Plugin's non-public static Id field, so the Harmony checks use the very id the
  /// plugin uses.
  /// </summary>
  static readonly string Dir=AppContext.BaseDirectory,Sounds=Path.Combine(Dir,"Sounds"),Id=(string)Field("Id").GetValue(null);
  readonly StringWriter output=new StringWriter();readonly GameObject loader=new GameObject();readonly Plugin plugin;GameObject player=Player();
  public PluginTests()
  {
    // Output is captured so that log lines and the playing lines printed by Channel.setPaused can
    // be asserted. The paths are set before the plugin is added because its base constructor reads
    // ConfigPath.
    Console.SetOut(output);Paths.ManagedPath=Dir;Paths.ConfigPath=Path.Combine(Dir,"config");
    // Each test starts without a config file, so Bind takes the defaults and the refusal test can
    // check that no file was written.
    if(Directory.Exists(Paths.ConfigPath))Directory.Delete(Paths.ConfigPath,true);
    GameManager.IsGamePaused=false;SaveManager.CurrentRunId="run1";
    new GameObject().AddComponent<GameManager>().IsCurrentSceneGameplay=true;
    // AddComponent runs Awake at once, and Awake refuses here before anything is bound.
    plugin=loader.AddComponent<Plugin>();
  }
  public void Dispose(){loader.SendMessage("OnDestroy");}
  static GameObject Player(){var g=new GameObject();g.AddComponent<PlayerController>().Health=g.AddComponent<PlayerHealth>();return g;}
  static FieldInfo Field(string name){return typeof(Plugin).GetField(name,BindingFlags.Instance|BindingFlags.Static|BindingFlags.NonPublic);}
  T Get<T>(string name){return (T)Field(name).GetValue(plugin);}
  void Set(string name,object value){Field(name).SetValue(plugin,value);}
  /// <summary>
  /// The events are static, hence the null target; the delegate calls the plugin's named instance
  /// method, and CreateDelegate throws if that method's signature does not match the event.
  /// </summary>
  void Subscribe(Type host,string name,string handler){var e=host.GetEvent(name);e.AddEventHandler(null,Delegate.CreateDelegate(e.EventHandlerType,plugin,handler));}
  /// <summary>What Awake does after the build check, which refuses on every stand-in.</summary>
  void Start()
  {
    var c=plugin.Config;
    // Audio is bound first, so its Enabled line comes before Combo's in the written file, and
    // Edit("Enabled") changes this one.
    Set("enabledSetting",c.Bind("Audio","Enabled",true,"Enable announcer. Changes apply live."));
    Set("volumeSetting",c.Bind("Audio","Volume",70f,new ConfigDescription("Announcer volume in percent, independent of other game sounds.",new AcceptableValueRange<float>(0f,100f))));
    Set("windowSetting",c.Bind("Combo","WindowSeconds",4f,new ConfigDescription("Maximum real seconds between consecutive kills. Pause/loading breaks the chain.",new AcceptableValueRange<float>(0.5f,30f))));
    Set("multiSetting",c.Bind("Combo","Enabled",true,"Announce consecutive kills."));
    Set("spreeSetting",c.Bind("Spree","Enabled",true,"Announce every five kills in one life; cycle through available tiers."));
    Set("firstSetting",c.Bind("Special","FirstBlood",true,"First player kill after starting/loading a game."));
    Set("headSetting",c.Bind("Special","Headshot",true,"Fatal projectile headshots only."));
    Set("meleeSetting",c.Bind("Special","Humiliation",true,"Fatal slash/Eliminate. Requires optional humiliation.wav."));
    typeof(Plugin).GetMethod("ReadSettings",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(plugin,null);
    // PatchAll applies every Harmony patch class in the plugin's assembly under Id, which the
    // teardown and refusal tests check with HasAnyPatches.
    var harmony=new Harmony(Id);Set("harmony",harmony);harmony.PatchAll(typeof(Plugin).Assembly);
    Subscribe(typeof(PlayerHealth),"OnPlayerDeath","OnDeath");Subscribe(typeof(SceneManager),"activeSceneChanged","OnScene");
    Subscribe(typeof(GameManager),"OnBeforeGameLoaded","NewSession");Subscribe(typeof(GameManager),"OnBeforeNewGameLoaded","NewSession");
    Set("subscribed",true);Set("ready",true);
  }
  /// <summary>An enemy: its Health and hitbox on a child of the object that holds its SimpleAI.</summary>
  static Health Enemy(bool ai=true)
  {
    var root=new GameObject();if(ai)root.AddComponent<SimpleAI>();
    // The collider and Health sit on a child of the object holding SimpleAI, so reaching the
    // SimpleAI takes a search upward; Enemy(false) gives an enemy with no SimpleAI at all.
    var body=new GameObject(root);body.AddComponent<Rigidbody2D>();body.AddComponent<Collider2D>();return body.AddComponent<Health>();
  }
  /// <summary>
  /// The attacker and damage type are set before CurrentValue drops to 0; by defaults to the
  /// current player.
  /// </summary>
  void Slay(Health enemy,DamageType type=DamageType.Projectile,GameObject by=null){enemy.LastAttacker=by??player;enemy.LastDamageType=type;enemy.CurrentValue=0;}
  /// <summary>
  /// The hit goes through a fresh gun owned by the player; its results are ignored, and only what
  /// plays is checked.
  /// </summary>
  void Shoot(Health enemy,bool headshot){var gun=new GameObject().AddComponent<ProjectileDamageDealer>();gun.Owner=player;gun.TryDealDamage(enemy.GetComponent<Collider2D>(),headshot,out _);}
  void Update(){loader.SendMessage("Update");}
  /// <summary>Frames far enough apart for each blank clip to finish.</summary>
  void Frames(int count){for(int i=0;i<count;i++){Update();Thread.Sleep(60);}}
  /// <summary>
  /// Keeps the second word of each playing line in order: "playing doublekill.wav at volume 0.70"
  /// gives "doublekill.wav", and no such lines give "".
  /// </summary>
  string Played(){return string.Join(" ",output.ToString().Split('\n').Where(l=>l.StartsWith("playing ")).Select(l=>l.Split(' ')[1]));}
  /// <summary>Edits the first Key line in the plugin's config file, then waits out the half-second poll.</summary>
  void Edit(string key,string value)
  {
    // Key goes into the pattern unescaped, and the count of 1 replaces only the first matching
    // line in the file.
    var path=plugin.Config.ConfigFilePath;File.WriteAllText(path,new Regex("(?m)^"+key+" = .*$").Replace(File.ReadAllText(path),key+" = "+value,1));
    Thread.Sleep(600);Update();
  }

  [Fact] public void Refuses_on_an_unsupported_build()
  {
    Assert.Contains("ScavlandSound disabled: System.InvalidOperationException: Unsupported Scavland build; no hooks installed.",output.ToString());
    Assert.False(Harmony.HasAnyPatches(Id));Assert.False(File.Exists(plugin.Config.ConfigFilePath));
    // A kill after the refusal must play nothing.
    Slay(Enemy());Frames(2);Assert.Equal("",Played());
  }
  [Fact] public void Combo_of_two_then_three_kills()
  {
    // Two kills before any frame give firstblood, then doublekill; a Volume of 70 shows as 0.70.
    Start();Slay(Enemy());Slay(Enemy());Frames(2);
    Assert.Contains("playing doublekill.wav at volume 0.70",output.ToString());
    var dead=new GameObject();var corpse=dead.AddComponent<Health>();dead.AddComponent<PlayerController>().Health=corpse;corpse.CurrentValue=0;
    // Three kills are expected not to count: one credited to a dead player, one to an object with
    // no PlayerController, and one of an enemy without SimpleAI. The next real kill therefore
    // makes a chain of three, which plays multikill.
    Slay(Enemy(),by:dead);Slay(Enemy(),by:new GameObject());Slay(Enemy(false));
    Slay(Enemy());Frames(1);Assert.Equal("firstblood.wav doublekill.wav multikill.wav",Played());
  }
  [Fact] public void Spree_every_fifth_kill_in_one_life()
  {
    // Five quick kills queue several multi-kill tiers, but only the latest, ultrakill, is expected
    // to play, followed by killingspree for the fifth kill.
    Start();for(int i=0;i<5;i++)Slay(Enemy());Frames(3);
    // Killing the player ends the life and a new player takes over, so the next five kills reach
    // killingspree again without a new firstblood.
    player.GetComponent<PlayerHealth>().CurrentValue=0;player=Player();
    for(int i=0;i<5;i++)Slay(Enemy());Frames(3);
    Assert.Equal("firstblood.wav ultrakill.wav killingspree.wav ultrakill.wav killingspree.wav",Played());
  }
  [Fact] public void First_blood_after_a_load_or_a_new_run()
  {
    Start();Slay(Enemy());Frames(1);Slay(Enemy());Frames(1);
    // Loading a game, and below that changing the run id, are each expected to make the next kill
    // a first blood again.
    GameManager.LoadGame(false);Slay(Enemy());Frames(1);
    SaveManager.CurrentRunId="run2";Slay(Enemy());Frames(1);
    Assert.Equal("firstblood.wav doublekill.wav firstblood.wav firstblood.wav",Played());
  }
  [Fact] public void Headshot_only_when_it_kills()
  {
    Start();Shoot(Enemy(),true);Frames(2);
    // At 130 health the headshot does not kill, so no headshot is announced; the plain shot that
    // does kill still chains a doublekill.
    var tough=Enemy();tough.CurrentValue=130;Shoot(tough,true);Shoot(tough,false);Frames(2);
    Assert.Equal("firstblood.wav headshot.wav doublekill.wav",Played());
  }
  [Theory,InlineData(false),InlineData(true)] public void Humiliation_with_and_without_its_clip(bool clip)
  {
    // The optional clip is a copy of headshot.wav, deleted in finally so that other tests find it
    // missing.
    var path=Path.Combine(Sounds,"humiliation.wav");if(clip)File.Copy(Path.Combine(Sounds,"headshot.wav"),path);
    try{Start();Slay(Enemy(),DamageType.Slash);Frames(2);}finally{File.Delete(path);}
    Assert.Equal(clip?"firstblood.wav humiliation.wav":"firstblood.wav",Played());Assert.DoesNotContain("observer error",output.ToString());
  }
  [Fact] public void Load_sounds_skips_a_missing_and_a_bad_file()
  {
    // Text with no RIFF header makes createSound answer ERR_FORMAT; the original bytes are
    // restored in finally.
    var path=Path.Combine(Sounds,"wickedsick.wav");var wav=File.ReadAllBytes(path);File.WriteAllText(path,"not a wav");
    try{Start();Update();}finally{File.WriteAllBytes(path,wav);}
    var log=output.ToString();
    // With humiliation.wav missing and wickedsick unreadable, 14 of the 16 sounds load.
    Assert.Contains("Missing announcer sound: humiliation.wav",log);Assert.Contains("Cannot load wickedsick: ERR_FORMAT",log);Assert.Contains("Loaded 14/16",log);
  }
  [Fact] public void Playback_of_a_queue_of_three_in_order()
  {
    Start();Slay(Enemy());Shoot(Enemy(),true);
    foreach(var played in new[]{"firstblood.wav","firstblood.wav doublekill.wav","firstblood.wav doublekill.wav headshot.wav"})
    {Update();Update();Assert.Equal(played,Played());Thread.Sleep(60);}
  }
  [Fact] public void Live_settings_from_the_file()
  {
    // At a Volume of 0, the first blood is expected not to play at all.
    Start();Edit("Volume","0");Slay(Enemy());Frames(1);
    // NaN still parses as a float, yet the kill is expected to play at the default 0.70 rather
    // than at 0.
    Edit("Volume","NaN");Slay(Enemy());Frames(1);
    Assert.Equal("doublekill.wav",Played());Assert.Contains("at volume 0.70",output.ToString());
    Edit("Enabled","false");Slay(Enemy());Frames(1);
    // Each Edit sleeps 600 ms, so these two kills fall outside the 0.5 s window from the earlier
    // kill and pair only with each other.
    Edit("Enabled","true");Edit("WindowSeconds","0.5");Slay(Enemy());Slay(Enemy());Frames(1);
    Assert.Equal("doublekill.wav doublekill.wav",Played());
    // The fifth kill's killingspree still waits; a volume edit keeps it.
    Edit("Volume","50");Assert.EndsWith("killingspree.wav",Played());Assert.Contains("at volume 0.50",output.ToString());
  }
  [Fact] public void Leaving_gameplay_breaks_the_chain()
  {
    Start();Slay(Enemy());Update();
    GameManager.IsGamePaused=true;Update();Assert.False(Get<FMOD.Channel>("channel").hasHandle());
    GameManager.IsGamePaused=false;Slay(Enemy());Frames(1);
    // The scene load between these kills, like the pause above, is expected to break the chain, so
    // no doublekill plays.
    Slay(Enemy());SceneManager.LoadScene("Gameplay");Slay(Enemy());Frames(1);
    Assert.Equal("firstblood.wav",Played());
  }
  [Fact] public void Teardown_counts_nothing_after()
  {
    Start();loader.SendMessage("OnDestroy");Slay(Enemy());Frames(1);
    // After OnDestroy the kill is expected to go uncounted, with the patches gone and nothing
    // played.
    Assert.Equal(0,Get<AnnouncerCore>("counter").Spree);Assert.False(Harmony.HasAnyPatches(Id));Assert.Equal("",Played());
  }

  [Fact] public void Counter_window_tiers_and_specials()
  {
    var c=new AnnouncerCore{FirstBlood=false};
    // Kills at 10 and 14, exactly 4 apart, still chain to a doublekill; setting FirstBlood after
    // the first kill adds nothing.
    c.Kill(10,false,false);c.FirstBlood=true;Assert.Equal(new[]{"doublekill"},c.Kill(14,false,false).Select(a=>a.Sound));
    // At 18.5, 4.5 after the last kill, the chain restarts at 1; a kill at 18, earlier than the
    // last one, also counts as 1.
    c.Kill(18.5,false,false);Assert.Equal(1,c.Chain);c.Kill(18,false,false);Assert.Equal(1,c.Chain);
    // The fifth kill, chained to the one at 18 and with both flags set, gives doublekill,
    // killingspree and headshot in that order.
    Assert.Equal(new[]{"doublekill","killingspree","headshot"},c.Kill(18,true,true).Select(a=>a.Sound));
    // With 35 kills at one instant, the ninth kill is expected to say doublekill again, so the
    // tiers cycle, and the thirty-fifth both ludicrouskill and killingspree.
    c=new AnnouncerCore();var said=Enumerable.Range(1,35).Select(i=>string.Join(",",c.Kill(0,false,false).Select(a=>a.Sound))).ToList();
    Assert.Equal("doublekill",said[8]);Assert.Equal("ludicrouskill,killingspree",said[34]);
  }
  [Fact] public void Queue_one_per_group_and_stale_dropped()
  {
    var q=new AnnouncementQueue();
    q.Add(new Announcement("doublekill","multi",1));q.Add(new Announcement("firstblood","first",1));q.Add(new Announcement("multikill","multi",1));
    // The later multi entry takes the earlier one's place ahead of firstblood, so multikill comes
    // out first.
    Assert.Equal("multikill",q.Next(1).Sound);Assert.Equal("firstblood",q.Next(1).Sound);
    // Polled at 8.5, neither entry is returned, both are dropped, and the queue is left empty.
    q.Add(new Announcement("headshot","special",10));q.Add(new Announcement("godlike","spree",0));Assert.Null(q.Next(8.5));Assert.Equal(0,q.Count);
  }
  [Fact] public void HitScope_nesting()
  {
    var outer=new HitScope<string,string>("a","b",false);var inner=new HitScope<string,string>("c","d",true);
    // Disposing the outer scope first leaves the inner scope current.
    outer.Dispose();Assert.Same(inner,HitScope<string,string>.Current);
    // Disposing the inner scope then falls back to the outer one, and a second Dispose of the
    // outer scope clears Current.
    inner.Dispose();Assert.Same(outer,HitScope<string,string>.Current);outer.Dispose();Assert.Null(HitScope<string,string>.Current);
  }
  [Fact] public void Error_logs_once()
  {
    Plugin.Error(new Exception("first"));Plugin.Error(new Exception("second"));
    Assert.Single(Regex.Matches(output.ToString(),"observer error"));
  }
}
}
