/*
 * Unit tests for the rules that build the weapon. CreateStats combines a crystal base, a tier
 * source and an optional chop source into a new data object. ReforgeRequirements puts the previous
 * tier in front of copies of the stock costs. IndependentData copies object graphs and recipes.
 * Each test checks the values produced, checks that the inputs stay unchanged, and checks that bad
 * input throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using ObtaTec;
using UnityEngine;
using Xunit;

public class RuleTests : HostTest
{
    /// <summary>
    /// Every value derives from slash. For example, Stats(120, 0, 5) gives the name "$item_120",
    /// block power 60, tool tier 120, per-level slash 6 and per-level chop 0.
    /// </summary>
    static ItemDrop.ItemData.SharedData Stats(float slash, float chop, int quality = 4)
    {
        var data = new ItemDrop.ItemData.SharedData { m_name = "$item_" + slash, m_maxQuality = quality, m_maxDurability = 200f, m_blockPower = slash / 2f, m_toolTier = (int)slash };
        data.m_damages.m_slash = slash; data.m_damages.m_chop = chop; data.m_damagesPerLevel.m_slash = 6f; data.m_damagesPerLevel.m_chop = chop / 10f;
        return data;
    }

    [Fact]
    public void StatsComeFromTheTierAndChopSourcesOnAnIndependentCopy()
    {
        ItemDrop.ItemData.SharedData crystal = Stats(80f, 10f), tier = Stats(120f, 0f, 5), chop = Stats(50f, 140f);
        crystal.m_secondaryAttack = crystal.m_attack;
        // Traced result: slash 120, block power 60 and max quality 5 come from the tier. Chop 140
        // and per-level chop 14 (140 / 10) come from the chop source. The name comes from the
        // crystal.
        ItemDrop.ItemData.SharedData result = JesterProgression.CreateStats(crystal, tier, chop);
        Assert.Equal(120f, result.m_damages.m_slash);
        Assert.Equal(140f, result.m_damages.m_chop);
        Assert.Equal(14f, result.m_damagesPerLevel.m_chop);
        // The tier keeps chop 0, which shows CreateStats wrote into a copy and not into its
        // sources.
        Assert.Equal(0f, tier.m_damages.m_chop);
        Assert.Equal(5, result.m_maxQuality);
        Assert.Equal(60f, result.m_blockPower);
        Assert.Equal(crystal.m_name, result.m_name);
        Assert.NotSame(crystal.m_attack, result.m_attack);
        // The copy keeps the crystal's aliasing, with the secondary attack being the same object
        // as the primary one.
        Assert.Same(result.m_attack, result.m_secondaryAttack);
        // Without a chop source, chop is taken from the tier, which has 0.
        Assert.Equal(0f, JesterProgression.CreateStats(crystal, tier).m_damages.m_chop);

        // A tier with zero slash, a null tier, or a copy that is the same object as its source are
        // each rejected.
        Assert.Throws<InvalidOperationException>(() => JesterProgression.CreateStats(crystal, Stats(0f, 10f)));
        Assert.Throws<InvalidOperationException>(() => JesterProgression.CreateStats(crystal, null));
        Assert.Throws<InvalidOperationException>(() => JesterItem.RequireIndependent(crystal, crystal));
    }

    [Fact]
    public void ReforgeCostsPutThePreviousTierFirstAndCopyTheStockCosts()
    {
        ItemDrop wood = new GameObject("Wood").AddComponent<ItemDrop>(), previous = new GameObject("ObtaTec").AddComponent<ItemDrop>();
        var native = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10, m_amountPerLevel = 5 } };
        Piece.Requirement[] first = JesterProgression.ReforgeRequirements(native, null);
        // With a previous tier, the list starts with that item at amount 1, with no per-level
        // amount and no recovery. The stock cost of 10 with per-level 5 follows it.
        Piece.Requirement[] next = JesterProgression.ReforgeRequirements(native, previous);
        Assert.Single(first);
        Assert.NotSame(native[0], first[0]);
        Assert.Same(wood, first[0].m_resItem);
        Assert.Equal(new[] { 1, 10 }, new[] { next[0].m_amount, next[1].m_amount });
        Assert.Same(previous, next[0].m_resItem);
        Assert.Equal(0, next[0].m_amountPerLevel);
        Assert.False(next[0].m_recover);
        Assert.Equal(5, next[1].m_amountPerLevel);
        // An empty stock cost list is rejected even when a previous tier is given.
        Assert.Throws<InvalidOperationException>(() => JesterProgression.ReforgeRequirements(new Piece.Requirement[0], previous));
    }

    /// <summary>
    /// A graph node that can point to itself, holds a shared sprite and carries a delegate, used to
    /// probe how Copy behaves.
    /// </summary>
    sealed class Node { public Node Next; public List<Node> Around = new List<Node>(); public Sprite Icon; public Action Callback; }

    [Fact]
    public void IndependentCopiesKeepSharingAndCyclesButNotDelegates()
    {
        var icon = new Sprite("icon");
        var node = new Node { Icon = icon };
        node.Next = node; node.Around.Add(node);
        // Cycles in the copy point to the copy, while the sprite is shared rather than duplicated.
        Node copy = IndependentData.Copy(node);
        Assert.NotSame(node, copy);
        Assert.Same(copy, copy.Next);
        Assert.Same(copy, copy.Around[0]);
        Assert.Same(icon, copy.Icon);
        node.Callback = () => { };
        // A set delegate field makes Copy throw.
        Assert.Throws<InvalidOperationException>(() => IndependentData.Copy(node));

        ItemDrop item = new GameObject("ObtaTec").AddComponent<ItemDrop>(), wood = new GameObject("Wood").AddComponent<ItemDrop>();
        Recipe source = ScriptableObject.CreateInstance<Recipe>(), target = ScriptableObject.CreateInstance<Recipe>();
        source.m_item = wood; source.m_minStationLevel = 3; source.m_resources = new[] { new Piece.Requirement { m_resItem = wood } };
        // CopyRecipe copies the station level and new requirement objects onto the target, but
        // sets the given item as the result. It rejects a target that is the source and a null
        // item.
        IndependentData.CopyRecipe(source, target, item);
        Assert.Same(item, target.m_item);
        Assert.Equal(3, target.m_minStationLevel);
        Assert.NotSame(source.m_resources[0], target.m_resources[0]);
        Assert.Same(wood, target.m_resources[0].m_resItem);
        Assert.Throws<InvalidOperationException>(() => IndependentData.CopyRecipe(source, source, item));
        Assert.Throws<InvalidOperationException>(() => IndependentData.CopyRecipe(source, target, null));
    }
}
