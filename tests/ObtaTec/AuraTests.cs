/*
 * Checks JesterAuraFollower's trail and follow target across Tick calls that pass a time and an
 * attacking flag. It also checks that a NaN clock turns the effect off and is reported once.
 * Follower builds a "default" weapon with an aura template and an "equiped" renderer listed for
 * replacement.
 */
using System.Linq;
using ObtaTec;
using UnityEngine;
using Xunit;

public class AuraTests : HostTest
{
    static JesterAuraFollower Follower(out GameObject weapon, out Renderer replaced)
    {
        weapon = new GameObject("default");
        replaced = new GameObject("equiped").AddComponent<MeshRenderer>();
        var follower = weapon.AddComponent<JesterAuraFollower>();
        follower.AuraTemplate = Build.Aura(Build.AuraMesh());
        follower.ReplacedNativeRenderers = new[] { replaced };
        return follower;
    }

    [Fact]
    public void TrailFollowsTheAttackAndNeverARetargetOrJump()
    {
        JesterAuraFollower follower = Follower(out GameObject weapon, out Renderer replaced);
        // The first attacking tick doesn't emit; emission starts on the next attacking tick and
        // stops when attacking ends.
        follower.Tick(1f, true);
        TrailRenderer trail = follower.OwnedEffect.GetComponentInChildren<TrailRenderer>(true);
        Assert.False(trail.emitting);
        follower.Tick(1.1f, true);
        Assert.True(trail.emitting);
        follower.Tick(1.2f, false);
        Assert.False(trail.emitting);

        weapon.transform.position = new Vector3(0.5f, 0f, 0f);
        follower.Tick(1.3f, true);
        Assert.True(trail.emitting);
        weapon.transform.position = new Vector3(1.5f, 0f, 0f);
        // A 1 m jump between ticks stops emission; the 0.5 m move before it didn't.
        follower.Tick(1.4f, true);
        Assert.False(trail.emitting);

        GameObject fitted = Build.Child(weapon, "ObtaTec_FittedVisual");
        fitted.transform.localPosition = new Vector3(0f, 0.2f, 0f);
        replaced.enabled = true;
        // When a fitted child appears, the follower moves to it, stops the trail for that tick and
        // turns the replaced renderer off again.
        follower.Tick(1.5f, true);
        Assert.Same(fitted.transform, follower.FollowedTarget);
        Assert.Equal(fitted.transform.position, follower.OwnedEffect.transform.position);
        Assert.False(trail.emitting);
        Assert.False(replaced.enabled);
        fitted.SetActive(false);
        // With the fitted child inactive, the follower goes back to the weapon.
        follower.Tick(1.6f, true);
        Assert.Same(weapon.transform, follower.FollowedTarget);
    }

    [Fact]
    public void NonFiniteClockSuspendsAndLogsOnce()
    {
        JesterAuraFollower follower = Follower(out GameObject weapon, out Renderer replaced);
        StandIn.Engine.Step();
        Assert.True(follower.OwnedEffect.activeSelf);
        Time.time = float.NaN;
        StandIn.Engine.Step();
        StandIn.Engine.Step();
        Assert.False(follower.OwnedEffect.activeSelf);
        // The NaN clock is reported once over two steps.
        Assert.Single(Debug.Lines, l => l.Contains("CHAOS_AURA_UNAVAILABLE"));
    }
}
