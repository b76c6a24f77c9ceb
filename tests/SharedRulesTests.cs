/*
 * Tests the shared motion helpers without any world. It covers the removal job's reply matching
 * and its member order, merging surface boxes into profiles, nesting support evaluations, and how
 * ColliderVisibility switches colliders and renderers and then restores them.
 */
using System.Collections.Generic;
using DynamicMotionShared;
using UnityEngine;
using Xunit;

namespace DynamicBridges.Tests;

// The shared motion helpers' own rules, apart from any world.
public class SharedRulesTests
{
    [Fact]
    public void ARemovalJobTakesOnlyTheAwaitedReplyAndWalksMembersThenTheRoot()
    {
        ZDOID root = new(1, 1), a = new(1, 2), b = new(1, 3);
        // A reply is taken only when it matches the job's id 10, its token "token" and the current
        // phase 0, as the three failed calls show.
        MotionRemovalSequence job = new("token", 10, root, new[] { a, b });
        Assert.True(job.Schedule(10));
        Assert.False(job.AcceptReply(11, "token", 0));
        Assert.False(job.AcceptReply(10, "other", 0));
        Assert.False(job.AcceptReply(10, "token", 1));
        Assert.True(job.BeginAcknowledged(10, "token", 0));
        Assert.Equal(a, job.Current);
        // Matching ignores order, but every remaining member must be present.
        Assert.True(job.MatchesRemaining(new[] { b, a }));
        Assert.False(job.MatchesRemaining(new[] { a }));

        Assert.True(job.Schedule(20));
        // Removing b while a is current keeps a current; removing a then moves on to b, and the
        // root comes only after both members are gone.
        job.ObserveRemoved(b);
        Assert.Equal(a, job.Current);
        job.ObserveRemoved(a);
        Assert.Equal(b, job.Current);
        job.Schedule(20);
        job.ObserveRemoved(b);
        Assert.Equal(root, job.Current);
        Assert.True(job.MatchesRemaining(new ZDOID[0]));

        // Scheduling for 0 fails, while scheduling for 10 still succeeds.
        Assert.False(job.Schedule(0));
        Assert.True(job.Schedule(10));
        job.Stop();
        // After Stop, even a reply matching the current phase is rejected.
        Assert.False(job.AcceptReply(10, "token", job.Phase));
        Assert.False(job.CheckOwner(11));
    }

    /// <summary>
    /// A box 2 wide and 0.2 thick, whose top lies at height 0, centred at z and running along z.
    /// </summary>
    private static SurfaceBox Floor(float z, float length) =>
        new() { Center = new Vector3(0f, -0.1f, z), Size = new Vector3(2f, 0.2f, length), Kind = 0 };

    [Fact]
    public void ProfilesMergeOnlyBoxesThatMakeOneBox()
    {
        // The spans z 0–2, 2–4 and 1.5–2.5 merge into one box 4 long, centred at z 2.
        SurfaceProfile joined = SurfaceProfile.Build("deck", new List<SurfaceBox> { Floor(1f, 2f), Floor(3f, 2f), Floor(2f, 1f) });
        SurfaceBox whole = Assert.Single(joined.Boxes);
        Assert.Equal(new Vector3(2f, 0.2f, 4f), whole.Size);
        Assert.Equal(2f, whole.Center.z, 4);

        SurfaceBox narrow = Floor(5f, 2f);
        narrow.Size.x = 1f;
        // A box only 1 wide cannot join the 2-wide box into a single box, so two remain.
        Assert.Equal(2, SurfaceProfile.Build("deck", new List<SurfaceBox> { Floor(3f, 2f), narrow }).Boxes.Length);
        SurfaceBox turned = Floor(2f, 1f);
        turned.Yaw = 30f;
        Assert.True(joined.Covers(Floor(2f, 1f)));
        // The same box turned 30° no longer counts as covered.
        Assert.False(joined.Covers(turned));

        Assert.NotNull(SurfaceProfile.Read(joined.Serialize(), "deck"));
        // Read returns null when the name does not match the one the profile was built with.
        Assert.Null(SurfaceProfile.Read(joined.Serialize(), "another deck"));
    }

    [Fact]
    public void SupportEvaluationsNestAndRestoreTheOuterState()
    {
        GameObject assembly = new("assembly");
        SupportEvaluation.State outer = SupportEvaluation.Enter(assembly);
        // The inner scope has no assembly, so MovingAssembly is off until Exit restores the outer
        // scope.
        SupportEvaluation.State inner = SupportEvaluation.Enter(null);
        Assert.True(SupportEvaluation.Active && !SupportEvaluation.MovingAssembly);
        SupportEvaluation.Exit(inner);
        Assert.True(SupportEvaluation.Active && SupportEvaluation.MovingAssembly);
        SupportEvaluation.Exit(outer);
        Assert.False(SupportEvaluation.Active || SupportEvaluation.MovingAssembly);
    }

    [Fact]
    public void TravelAndHidingSwitchOnlyWhatTheyMayAndGiveBackEachOriginal()
    {
        GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Collider solid = piece.GetComponent<Collider>();
        BoxCollider trigger = piece.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        BoxCollider spare = piece.AddComponent<BoxCollider>();
        spare.enabled = false;
        Renderer look = piece.GetComponent<Renderer>();
        // Built after the set-up, so it sees each component's starting state.
        ColliderVisibility visibility = new(piece);

        visibility.Travel(true, null);
        Assert.False(solid.enabled);
        // Travel turns off only the solid collider; the trigger and the renderer stay on.
        Assert.True(trigger.enabled && look.enabled);
        visibility.Hide(true);
        Assert.False(trigger.enabled || look.enabled);
        visibility.Hide(false);
        Assert.True(trigger.enabled && look.enabled);
        // Showing again brings back the trigger and the renderer but leaves the solid off while
        // travel lasts.
        Assert.False(solid.enabled);
        visibility.Travel(false, null);
        Assert.True(solid.enabled);
        // The collider that started disabled stays disabled.
        Assert.False(spare.enabled);

        piece.AddComponent<Container>();
        // A piece with a Container lists no solids.
        Assert.Empty(new ColliderVisibility(piece).Solids());
    }
}
