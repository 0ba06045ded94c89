// The start: does the host's part on the stand-ins, as the game and its loader would, and no more.
using System;
using System.IO;
using System.Threading;
using BepInEx;
using ScavlandSound;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Runs one short session by hand: sets the paths, adds the plugin, marks the scene as gameplay and
/// loads a game, then builds a player and an AI enemy. It drives ten Update frames on the loader,
/// lands a killing headshot on the third frame, and finally sends OnDestroy.
/// </summary>
static class Program
{
  static void Main()
  {
    // Both paths must be set before the plugin is added, because BaseUnityPlugin's constructor
    // builds the config path from ConfigPath.
    Paths.ManagedPath=AppContext.BaseDirectory;Paths.ConfigPath=Path.Combine(AppContext.BaseDirectory,"config");
    var loader=new GameObject();loader.AddComponent<Plugin>();
    new GameObject().AddComponent<GameManager>().IsCurrentSceneGameplay=true;
    GameManager.LoadGame(true);SceneManager.LoadScene("Gameplay");
    var player=new GameObject();var health=player.AddComponent<PlayerHealth>();player.AddComponent<PlayerController>().Health=health;
    var enemy=new GameObject();enemy.AddComponent<SimpleAI>();enemy.AddComponent<Rigidbody2D>();enemy.AddComponent<Health>();var hitbox=enemy.AddComponent<Collider2D>();
    var gun=new GameObject().AddComponent<ProjectileDamageDealer>();gun.Owner=player;
    for(int frame=0;frame<10;frame++)
    {
      if(frame==2)Console.WriteLine("player kills an enemy: "+(gun.TryDealDamage(hitbox,true,out bool killed) && killed));
      // The 20 ms sleep lets wall-clock time pass between frames, and Channel.isPlaying measures
      // that time.
      loader.SendMessage("Update");Thread.Sleep(20);
    }
    loader.SendMessage("OnDestroy");
  }
}
