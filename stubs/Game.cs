// Stand-in for the game's own assembly: health and deaths, the player, enemies, projectile damage,
// and the game manager's state and load events that the host drives.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDamageable { Health Health{get;} }
public enum DamageType { Projectile, Slash }
public class Health:MonoBehaviour,IDamageable
{
  float current=100;
  public bool isPlayer,LastDamageWasStealthKill;public GameObject Owner,LastAttacker;public DamageType LastDamageType;
  public bool IsDead{get;private set;}
  Health IDamageable.Health{get{return this;}}
  /// <summary>Reaching zero marks the death. Never inlined, so a hook on the setter sees every call.</summary>
  public float CurrentValue{get{return current;}[MethodImpl(MethodImplOptions.NoInlining)]set{current=value;if(value<=0 && !IsDead){IsDead=true;Died();}}}
  protected virtual void Died(){}
}
public sealed class PlayerHealth:Health
{
  public static event Action OnPlayerDeath;
  protected override void Died(){if(OnPlayerDeath!=null)OnPlayerDeath();}
}
public sealed class PlayerController:MonoBehaviour { public Health Health; }
public sealed class SimpleAI:MonoBehaviour {}
public sealed class ProjectileDamageDealer:MonoBehaviour
{
  public GameObject Owner;const float Damage=60;
  /// <summary>Damages what the collider's rigidbody holds, double on a headshot, in the owner's name.</summary>
  public bool TryDealDamage(Collider2D col,bool isHeadshot,out bool killed)
  {
    var target=col.attachedRigidbody!=null ? col.attachedRigidbody.GetComponent<IDamageable>():null;killed=false;
    if(target==null)return false;
    var h=target.Health;h.LastAttacker=Owner;h.LastDamageType=DamageType.Projectile;h.CurrentValue-=isHeadshot?2*Damage:Damage;
    killed=h.IsDead;return true;
  }
}
public class TrueSingleton<T>:MonoBehaviour where T:TrueSingleton<T>
{
  public static T Instance{get;private set;}
  protected void Awake(){Instance=(T)this;}
}
public sealed class GameManager:TrueSingleton<GameManager>
{
  public bool IsCurrentSceneGameplay;
  public static bool IsLoadingGame,IsGamePaused;
  public static event Action OnBeforeGameLoaded,OnBeforeNewGameLoaded;
  /// <summary>The host's load of a saved game or of a new one.</summary>
  public static void LoadGame(bool newGame){var e=newGame?OnBeforeNewGameLoaded:OnBeforeGameLoaded;if(e!=null)e();}
}
public static class SaveManager { public static string CurrentRunId; }

namespace Backend.SceneLoading
{
public static class SceneLoader { public static bool IsLoadingScene; }
}
