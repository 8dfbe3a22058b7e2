/*
 * Checks the shared services one at a time: the AppManager module registry, scene loading and
 * swapping with progress callbacks, timed transitions and DontDestroyOnLoad, NavController
 * readiness and rebaking, the WeightedList picker, and the VectorUtils and Easing math. Tests that
 * need frames start a game with Game.Start and advance time with Play or RunUntil; the pure
 * helpers are called directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brilarix.Server.Extensions;
using Godot;
using Xunit;

public class ServiceTests
{
    /// <summary>
    /// Compares by distance, so tiny float error from quaternion math does not fail an exact
    /// equality check.
    /// </summary>
    static void AssertClose(Vector3 expected, Vector3 actual) => Assert.InRange((actual - expected).Length(), 0, 1e-4f);

    [Fact]
    public void TheModuleRegistryReplacesTheFirstModuleOfATypeAndAnswersNullForUnknownTypes()
    {
        var tree = Game.Start();
        var (first, second, third) = (new Node3D(), new Node3D(), new Node3D());
        tree.Root.AddChild(first);
        AppManager.Register<Node3D>(first);
        Assert.Same(first, AppManager.GetModule<Node3D>());
        // A second Node3D replaces the first, which is freed only after a frame; hence the 0.05
        // second wait before Freed is checked.
        AppManager.Register<Node3D>(second);
        tree.Play("wait 0.05");
        Assert.Equal((true, second), (first.Freed, AppManager.GetModule<Node3D>()));

        Node3D replacedBy = null;
        // The callback is handed third, the module being registered.
        AppManager.Register<Node3D>(third, module => replacedBy = module);
        Assert.Equal((third, third), (replacedBy, AppManager.GetModule<Node3D>()));

        // An unregistered type gives null and prints the not-defined message.
        Assert.Contains("The current Type has not been defined", Player.Printed(() => Assert.Null(AppManager.GetModule<Camera3D>())));
    }

    [Fact]
    public void ScenesLoadSetAddAndRemoveWithProgress()
    {
        var tree = Game.Start();
        // Three fake scenes are placed in the loader's table, each building a bare Node.
        foreach (var path in new[] { "res://A.tscn", "res://B.tscn", "res://C.tscn" })
            ResourceLoader.Scenes[path] = new(() => new Node());
        // An unknown path yields a faulted task whose inner exception is FileLoadException.
        var missing = AppManager.LoadSceneAsync("res://Missing.tscn");
        Assert.IsType<FileLoadException>(missing.Exception.InnerException);

        AppManager.AddScene(ResourceLoader.Scenes["res://A.tscn"], "res://A.tscn");
        var a = AppManager._Instance.loadedScenes["res://A.tscn"];
        var progress = new List<double>();
        // Adding keeps A and appends B. With this loader the progress callback fires once, with
        // 0.5.
        var added = AppManager.AddSceneProgress("res://B.tscn", progress.Add);
        tree.RunUntil(() => added.IsCompleted, 1);
        Assert.Equal(new[] { 0.5 }, progress);
        Assert.Equal(new[] { "res://A.tscn", "res://B.tscn" }, AppManager._Instance.loadedScenes.Keys);

        // Setting a scene replaces every loaded one: only C remains, A is freed, and one more 0.5
        // progress value arrives.
        var set = AppManager.SetSceneProgressAsync("res://C.tscn", progress.Add);
        tree.RunUntil(() => set.IsCompleted, 1);
        tree.Play("wait 0.05");
        Assert.Equal(new[] { 0.5, 0.5 }, progress);
        Assert.Equal(new[] { "res://C.tscn" }, AppManager._Instance.loadedScenes.Keys);
        Assert.True(a.Freed);

        // Setting A again builds a new node, parented directly to the root.
        set = AppManager.SetSceneAsync("res://A.tscn");
        tree.RunUntil(() => set.IsCompleted, 1);
        var fresh = AppManager._Instance.loadedScenes["res://A.tscn"];
        Assert.Equal((1, tree.Root), (AppManager._Instance.loadedScenes.Count, fresh.GetParent()));
        // RemoveScene drops the entry at once, and the node is freed a frame later.
        AppManager.RemoveScene("res://A.tscn");
        tree.Play("wait 0.05");
        Assert.Equal((0, true), (AppManager._Instance.loadedScenes.Count, fresh.Freed));
    }

    [Fact]
    public void TransitionsRunOverTheirDurationUnlessCancelled()
    {
        var tree = Game.Start();
        var (values, finished) = (new List<float>(), 0);
        // The first value is 0, and the completion callback has not run 0.3 seconds into a 0.5
        // second transition.
        AppManager.StartTransition(values.Add, () => finished++, duration: 0.5f);
        tree.Play("wait 0.3");
        Assert.Equal((0f, 0), (values[0], finished));
        Assert.InRange(values[^1], 0.5f, 0.7f);
        // After the duration the last value is exactly 1, completion ran once, and the values
        // never decreased.
        tree.Play("wait 0.3");
        Assert.Equal((1f, 1), (values[^1], finished));
        Assert.Equal(values.OrderBy(value => value), values);

        // The awaitable form is still pending at 0.9 of 1 second and completes, with its callback,
        // within 0.2 seconds more.
        var awaited = AppManager.StartTransitionAsync(_ => { }, () => finished++, 1f);
        tree.Play("wait 0.9");
        Assert.False(awaited.IsCompleted);
        tree.RunUntil(() => awaited.IsCompleted && finished == 2, 0.2);

        var cancel = new CancellationTokenSource();
        values.Clear();
        // Cancelling at 0.2 of 0.5 seconds freezes the value between 0.3 and 0.5 and skips the
        // completion callback, so finished stays 2.
        AppManager.StartTransition(values.Add, () => finished++, cancel.Token, 0.5f);
        tree.Play("wait 0.2");
        cancel.Cancel();
        tree.Play("wait 0.5");
        Assert.Equal(2, finished);
        Assert.InRange(values[^1], 0.3f, 0.5f);

        var (parent, node) = (new Node(), new Node());
        tree.Root.AddChild(parent);
        parent.AddChild(node);
        // The node is moved from its parent to the root a frame later.
        AppManager.DontDestroyOnLoad(node);
        tree.Play("wait 0.05");
        Assert.Same(tree.Root, node.GetParent());
    }

    [Fact]
    public void NavControllerAnswersOnceTheMapIsReadyRebakesOnceAndIsTakenOver()
    {
        var tree = Game.Start();
        // Builds a NavController whose region is raised one unit and scaled 5 on X and Z, and adds
        // it to the root.
        NavController Nav()
        {
            var region = new NavigationRegion3D { NavigationMesh = new(), Position = new(0, 1, 0), Scale = new(5, 1, 5) };
            var nav = new NavController { NavigationRegion3D = region };
            nav.AddChild(region);
            tree.Root.AddChild(nav);
            return nav;
        }
        var first = Nav();
        // Before the map is ready, GetPoint still raycasts: (1,5,2) down 10 hits y 1. The ray at x
        // 9 and the 2-unit ray (ending at y 3) find nothing, and the nav queries answer null or
        // empty.
        Assert.Equal(new Vector3(1, 1, 2), first.GetPoint(new(1, 5, 2), Vector3.Down * 10));
        Assert.Null(first.GetPoint(new(9, 5, 0), Vector3.Down * 10));
        Assert.Null(first.GetPoint(new(0, 5, 0), Vector3.Down * 2));
        Assert.Null(first.GetNavPoint(new(1, 5, 2), Vector3.Down * 10));
        Assert.Empty(first.GetPath(new(0, 1, 0), new(3, 1, 0)));

        // One frame later the controller is initialized: the nav point matches the raycast, and
        // the path from x 0 to x 3 comes back in unit steps.
        tree.Play("wait 0.05");
        Assert.True(first.IsInitialized);
        Assert.Equal(new Vector3(1, 1, 2), first.GetNavPoint(new(1, 5, 2), Vector3.Down * 10));
        Assert.Null(first.GetNavPoint(new(9, 5, 0), Vector3.Down * 10));
        Assert.Equal(new Vector3[] { new(0, 1, 0), new(1, 1, 0), new(2, 1, 0), new(3, 1, 0) }, first.GetPath(new(0, 1, 0), new(3, 1, 0)));

        // Two rebakes in a row: the first four printed lines must be the four stages in order, and
        // ProcessingNavmesh stays set until WaitUntilNavmeshRebuilt completes.
        var printed = Player.Printed(() =>
        {
            first.RebakeNavmesh();
            first.RebakeNavmesh();
            Assert.True(first.ProcessingNavmesh);
            var rebuilt = first.WaitUntilNavmeshRebuilt();
            tree.RunUntil(() => rebuilt.IsCompleted, 1);
        });
        Assert.Equal(new[] { "Rebuilding Navmesh", "Sourcing Geometry", "Baking Navmesh", "Rebuilt Navmesh" }, printed.Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(4));

        // A second controller takes the module slot, the first is freed, and the new one answers
        // once ready.
        var second = Nav();
        tree.Play("wait 0.05");
        Assert.Equal((second, true, true), (AppManager.GetModule<NavController>(), first.Freed, second.IsInitialized));
        Assert.Equal(new Vector3(1, 1, 2), second.GetNavPoint(new(1, 5, 2), Vector3.Down * 10));
    }

    [Fact]
    public void WeightedListPicksItemsInProportionToTheirWeights()
    {
        // Entries hold running totals, not raw weights: a 1 and b 3 become (a, 1) and (b, 4).
        var list = new WeightedList<string> { { "a", 1 }, { "b", 3 } };
        Assert.Equal(new[] { Tuple.Create("a", 1.0), Tuple.Create("b", 4.0) }, list);
        Assert.Equal((2, Tuple.Create("b", 4.0)), (list.Count, list[1]));
        // A value maps to the first entry whose total reaches it: 0 and 1 give a, 1.5 and 4 give
        // b, and 9, past the total of 4, gives the last index.
        Assert.Equal(new[] { 0, 0, 1, 1, 1 }, new[] { 0, 1, 1.5, 4, 9 }.Select(list.GetIndex));
        // b holds 3 of 4 weight, so about 3000 of 4000 picks; the window allows random spread.
        Assert.InRange(Enumerable.Range(0, 4000).Count(_ => list.GetRandom() == "b"), 2800, 3200);
        list.Clear();
        Assert.Empty(list);
    }

    [Fact]
    public void WeightedListRefusesBadWeightsEmptyPicksAndUnsupportedMembers()
    {
        var list = new WeightedList<int>();
        // An empty list cannot pick. A weight of zero or below is refused.
        Assert.Throws<InvalidOperationException>(() => list.GetRandom());
        Assert.Throws<ArgumentException>(() => list.Add(1, 0));
        Assert.Throws<ArgumentException>(() => list.Add(1, -1));
        list.Add(1, 1);
        var item = list[0];
        // The list's index, search, insert and remove members all throw NotSupportedException.
        Assert.Throws<NotSupportedException>(() => list.IndexOf(item));
        Assert.Throws<NotSupportedException>(() => list.Insert(0, item));
        Assert.Throws<NotSupportedException>(() => list.RemoveAt(0));
        Assert.Throws<NotSupportedException>(() => list.Contains(item));
        Assert.Throws<NotSupportedException>(() => list.CopyTo(new Tuple<int, double>[1], 0));
        Assert.Throws<NotSupportedException>(() => list.Remove(item));
    }

    [Fact]
    public void VectorUtilsLerpsAndTurnsDirectionsIntoRotations()
    {
        Assert.Equal(new Vector2(2, 3), VectorUtils.Lerp(new Vector2(0, 1), new Vector2(4, 5), 0.5f));
        Assert.Equal(new Vector3(1, 2, 3), VectorUtils.Lerp(new Vector3(0, 0, 0), new Vector3(2, 4, 6), 0.5f));
        var direction = new Vector3(1, 1, 0).Normalized();
        // DirectionToQuaternion rotates Up onto the given direction.
        AssertClose(direction, VectorUtils.DirectionToQuaternion(direction) * Vector3.Up);
        // The look rotation maps +Z onto forward and Up onto up, including the cases where up is
        // Down.
        foreach (var (forward, up) in new[] { (new Vector3(1, 0, 0), Vector3.Up), (Vector3.Forward, Vector3.Up), (Vector3.Forward, Vector3.Down), (-Vector3.Forward, Vector3.Down) })
        {
            var rotation = VectorUtils.QuaternionLookRotation(forward, up);
            AssertClose(forward, rotation * new Vector3(0, 0, 1));
            AssertClose(up, rotation * Vector3.Up);
        }
    }

    [Fact]
    public void EasingCurvesRunFromZeroToOneAndTheElasticAndBackOnesOvershoot()
    {
        foreach (var ease in new Func<float, float>[] { Easing.EaseInOutSine, Easing.EaseOutElastic, Easing.EaseOutBack, Easing.EaseInOutCubic })
        {
            Assert.Equal(0f, ease(0), 4);
            Assert.Equal(1f, ease(1), 4);
        }
        // Both in-out curves give 0.5 at the midpoint; for cubic, 4·0.25³ = 0.0625 and the mirror
        // value is 1 − 0.0625 = 0.9375.
        Assert.Equal((0.5f, 0.0625f, 0.5f, 0.9375f), (Easing.EaseInOutSine(0.5f), Easing.EaseInOutCubic(0.25f), Easing.EaseInOutCubic(0.5f), Easing.EaseInOutCubic(0.75f)));
        // Sampled from 0.01 to 0.99, elastic passes 1.1 and back passes 1.05, so both overshoot
        // before settling at 1.
        var samples = Enumerable.Range(1, 99).Select(i => i / 100f).ToArray();
        Assert.True(samples.Max(Easing.EaseOutElastic) > 1.1f);
        Assert.True(samples.Max(Easing.EaseOutBack) > 1.05f);
    }
}
