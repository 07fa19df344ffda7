/*
 * Keeps one private instance of the aura prefab under this object. Each frame it moves the aura
 * onto the fitted visual when that child is active, and otherwise onto this transform. Initialize
 * clones the template once. Tick repositions the aura and restarts particles and clears the trail
 * when the target changes or jumps. It also pulses the tint through a property block and lets the
 * trail emit only while the static attack callback reports an attack. An exception in LateUpdate
 * suspends the effect, with a warning logged only for the first failure.
 */
using System;
using UnityEngine;
namespace ObtaTec {
  /// <summary>
  /// A high execution order runs LateUpdate after most other scripts, so the aura reads poses
  /// already moved this frame.
  /// </summary>
  [DefaultExecutionOrder(10000)]
  public sealed class JesterAuraFollower : MonoBehaviour {
    public GameObject AuraTemplate; GameObject effect; MeshRenderer pulse; ParticleSystem wisps; TrailRenderer trail;
    Transform lastTarget; MaterialPropertyBlock block; Vector3 previousPosition; bool active; int failures;
    /// <summary>
    /// Shared by all followers. While it is null, trails never emit.
    /// </summary>
    public static Func<Transform,bool> AttackResolver;
    public GameObject OwnedEffect { get { return effect; } } public Transform FollowedTarget { get { return lastTarget; } }
    /// <summary>
    /// Alpha swings between 0.72 and 0.90 with a period of about 2.86 seconds. At t=0, sin is 0, so
    /// alpha is 0.81.
    /// </summary>
    public static Color PulseColor(float seconds) { float alpha=0.72f+0.18f*(Mathf.Sin(seconds*2.2f)+1f)*.5f; return new Color(66f/255f,16f/255f,107f/255f,alpha); }
    void Awake() { if(AuraTemplate) Initialize(); }
    public void Initialize() {
      // Repeat calls stop here once the effect exists, after making sure the property block has
      // been created.
      if(block==null) block=new MaterialPropertyBlock(); if(effect) return;
      if(!AuraTemplate||AuraTemplate.name!="JesterBladeAuraDarkPurple") throw new InvalidOperationException("Own dark purple aura template required");
      // worldPositionStays is false, so the clone starts at this object's local origin.
      effect=Instantiate(AuraTemplate,transform,false); effect.name="ObtaTec_OwnedAura";
      // The owner's layer is copied to every node, so camera culling treats the aura like its
      // owner.
      foreach(Transform node in effect.GetComponentsInChildren<Transform>(true)) node.gameObject.layer=gameObject.layer;
      pulse=effect.transform.Find("BladePulse").GetComponent<MeshRenderer>(); wisps=effect.GetComponentInChildren<ParticleSystem>(true); trail=effect.GetComponentInChildren<TrailRenderer>(true);
      if(!pulse||!wisps||!trail||effect.GetComponentsInChildren<Collider>(true).Length!=0||effect.GetComponentsInChildren<Rigidbody>(true).Length!=0) throw new InvalidOperationException("Cosmetic aura ownership contract failed");
      // Starting inactive with a cleared trail makes the first Tick restart the particles.
      trail.emitting=false; trail.Clear(); active=false;
    }
    /// <summary>
    /// failures only increases, so after the first warning later exceptions suspend the effect
    /// without logging.
    /// </summary>
    void LateUpdate() { try { Tick(Time.time,AttackResolver!=null&&AttackResolver(transform)); } catch(Exception exception) { Suspend(); if(failures++==0) Debug.LogWarning("CHAOS_AURA_UNAVAILABLE weaponPhysicsUnchanged=True reason="+exception.Message); } }
    public void Tick(float seconds,bool attacking) {
      // Initialize runs on every Tick, so a follower whose template was assigned after Awake still
      // gets its effect.
      if(float.IsNaN(seconds)||float.IsInfinity(seconds)) throw new InvalidOperationException("Finite aura clock required"); Initialize();
      if(!isActiveAndEnabled||!gameObject.activeInHierarchy) { Suspend(); return; }
      Transform fitted=transform.Find("ObtaTec_FittedVisual"); Transform target=fitted&&fitted.gameObject.activeInHierarchy?fitted:transform;
      // A squared distance above 0.5625 means the target moved more than 0.75 units since the last
      // tick, which is treated as a jump.
      bool changed=lastTarget!=target; bool reset=active&&(target.position-previousPosition).sqrMagnitude>.5625f;
      if(changed||reset) { wisps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); trail.Clear(); }
      effect.transform.SetPositionAndRotation(target.position,target.rotation); effect.transform.localScale=Vector3.one; lastTarget=target; previousPosition=target.position; effect.SetActive(true);
      if(!active||changed||reset) wisps.Play(true); active=true; block.SetColor("_AuraTint",PulseColor(seconds)); pulse.SetPropertyBlock(block);
      // The trail is held off on the frame of a switch or jump, so it does not draw a streak
      // across the gap.
      trail.emitting=attacking&&!changed&&!reset;
      // Listed native renderers and lights are switched off again on every active tick. Null
      // entries are skipped.
      foreach(Renderer renderer in ReplacedNativeRenderers) if(renderer) renderer.enabled=false;
      foreach(Light light in ReplacedNativeLights) if(light) light.enabled=false;
    }
    /// <summary>
    /// Clearing lastTarget makes the next Tick treat its target as changed and restart the
    /// particles.
    /// </summary>
    public void Suspend() { if(wisps) wisps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); if(trail) { trail.emitting=false; trail.Clear(); } if(effect) effect.SetActive(false); active=false; lastTarget=null; }
    void OnDisable() { Suspend(); } void OnDestroy() { if(effect) Destroy(effect); }
    public Renderer[] ReplacedNativeRenderers=new Renderer[0]; public Light[] ReplacedNativeLights=new Light[0];
  }
}
