/*
 * Tests for the model registry and the health gauge. Registry tests put a Live2DModelRegistry
 * among the engine host's resources and check lookups by id, diff label and memo index. Health
 * tests record each value sent through OnHealthChanged and count OnHealthEmpty calls, then check
 * clamping, the reported amounts and behaviour after death. Every test begins by resetting the
 * shared engine host.
 */
using System.Collections.Generic;
using Raldator.HealthSystem;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RegistryTests
{
    /// <summary>
    /// Each test gets a fresh instance, so resetting here clears resources and prefabs that an
    /// earlier test registered.
    /// </summary>
    public RegistryTests() => EngineHost.Reset();

    /// <summary>
    /// Registers the registry under the resource name that LoadDefault and GetPrefabStatic look up.
    /// </summary>
    static Live2DModelRegistry Registered(params Live2DModelRegistry.Entry[] entries)
    {
        var registry = ScriptableObject.CreateInstance<Live2DModelRegistry>();
        registry.models.AddRange(entries);
        EngineHost.RegisterResource("Live2DModelRegistry", registry);
        return registry;
    }

    static GameObject Prefab(string name) => EngineHost.MakePrefab(new GameObject(name));

    [Fact]
    public void LoadsFromResourcesAndFindsPrefabsAndDiffSettingsById()
    {
        var model = Prefab("ModelA");
        var registry = Registered(new Live2DModelRegistry.Entry
        {
            Id = "ModelA", Prefab = model,
            DiffSettings = new[] { new Live2DModelRegistry.DiffSetting { Label = "Coat", AnimatorLayerName = "CoatLayer" } },
        });

        Assert.Same(registry, Live2DModelRegistry.LoadDefault());
        // Lookups by id ignore case: "modela" and "MODELA" both find the entry "ModelA".
        Assert.Same(model, Live2DModelRegistry.GetPrefabStatic("modela"));
        Assert.True(registry.TryGetEntry("MODELA", out var entry));
        Assert.Equal("ModelA", entry.Id);
        Assert.True(registry.TryGetDiffSetting("modela", "Coat", out var diff));
        Assert.Equal("CoatLayer", diff.AnimatorLayerName);
        // Diff labels are matched with case, so "coat" misses "Coat".
        Assert.False(registry.TryGetDiffSetting("modela", "coat", out _));
    }

    [Fact]
    public void EntriesWithoutPrefabOrIdAreLeftOutAndMissingRegistryIsReported()
    {
        var logs = new List<string>();
        Application.LogCallback log = (m, s, t) => logs.Add(m);
        Application.logMessageReceived += log;
        try
        {
            // No registry is registered yet, so the static lookup gives null and writes a log
            // message.
            Assert.Null(Live2DModelRegistry.GetPrefabStatic("ModelA"));
            Assert.Contains(logs, m => m.Contains("Live2DModelRegistry が見つかりません"));

            // Neither entry is kept: one has no prefab and the other has an empty id.
            var registry = Registered(new Live2DModelRegistry.Entry { Id = "NoPrefab" }, new Live2DModelRegistry.Entry { Id = "", Prefab = Prefab("x") });
            Assert.False(registry.TryGetEntry("NoPrefab", out _));
            Assert.False(registry.TryGetEntry("", out _));
            Assert.Null(registry.GetPrefab("NoPrefab"));
        }
        finally { Application.logMessageReceived -= log; }
    }

    [Fact]
    public void MemosFollowTargetNamesByIndexAndFallBackToEmpty()
    {
        // A null memo and an index past the array (5 of 2) both come back as "".
        var entry = new Live2DModelRegistry.Entry { TargetNameMemos = new[] { "face", null } };
        Assert.Equal("face", Live2DModelRegistry.GetTargetNameMemo(entry, 0));
        Assert.Equal("", Live2DModelRegistry.GetTargetNameMemo(entry, 1));
        Assert.Equal("", Live2DModelRegistry.GetTargetNameMemo(entry, 5));
    }
}

public class HealthTests
{
    readonly Health health;
    /// <summary>
    /// Holds each change amount in the order it is reported.
    /// </summary>
    readonly List<float> changes = new List<float>();
    int emptied;

    public HealthTests()
    {
        EngineHost.Reset();
        health = new GameObject("Gauge").AddComponent<Health>();
        health.OnHealthChanged += changes.Add;
        health.OnHealthEmpty += () => emptied++;
    }

    [Fact]
    public void StartsFullAndSetHealthClampsAndReportsTheDrop()
    {
        Assert.Equal(100f, health.CurrentHealth);
        health.SetHealth(150f);
        Assert.Equal(100f, health.CurrentHealth);
        health.SetHealth(-5f);
        Assert.Equal(0f, health.CurrentHealth);
        // SetHealth(150) at full health reports nothing; SetHealth(-5) clamps to 0 and reports one
        // change of -100.
        Assert.Equal(new[] { -100f }, changes);
        Assert.Equal(1, emptied);
    }

    [Fact]
    public void AddHealthReportsTheClampedGain()
    {
        health.SetHealth(90f);
        health.AddHealth(25f);
        Assert.Equal(100f, health.CurrentHealth);
        // 90 to 90 reports -10; adding 25 stops at 100, so only +10 is reported.
        Assert.Equal(new[] { -10f, 10f }, changes);
    }

    [Fact]
    public void DamageToZeroEmptiesOnceAndTheDeadIgnoreHealingAndDamage()
    {
        health.SetHealth(30f);
        health.ApplyDamage(50f);
        // The 50 damage is cut to the 30 that remain, so -30 is reported.
        Assert.Equal(new[] { -70f, -30f }, changes);
        health.ApplyDamage(10f);
        health.AddHealth(10f);
        Assert.Equal(0f, health.CurrentHealth);
        Assert.Equal(1, emptied);
        // Once at zero, neither more damage nor healing reports a change or empties the gauge
        // again.
        Assert.Equal(2, changes.Count);
    }
}
