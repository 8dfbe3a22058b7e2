/*
 * Drives the collect, race and place loop through a scripted scene tree. Most tests start a game
 * with Game.InCollect or Game.Start, aim the cursor with MoveOver, feed input steps to Play, and
 * advance frames with RunUntil until a scene is loaded or a flag flips. The current bug, the
 * current flower, the planted flowers and the fade rectangle live in the GameManager module, so
 * the assertions read it after each transition. Two tests need no scene change: one checks the bug
 * stat ranges each flower gives, the other the paths of a single bug.
 */
using System;
using System.Linq;
using FenveMex.scripts;
using Godot;
using Xunit;

public class LoopTests
{
    /// <summary>
    /// Every read goes through the module registry at the time of the call, so lambdas passed to
    /// RunUntil see whichever GameManager is registered then.
    /// </summary>
    static GameManager GameManager => AppManager.GetModule<GameManager>();

    /// <summary>
    /// A snapshot of the BugBase nodes under the root at call time. Tests keep the array and check
    /// Freed on its members after input.
    /// </summary>
    static BugBase[] Bugs(SceneTree tree) => tree.Root.Subtree().OfType<BugBase>().ToArray();

    [Fact]
    public void CollectSpawnsEachFlowerWithItsBugsAndSpacePicksTheBugInView()
    {
        // In the collect scene, the flower found first must be id 0 at a fixed spot on ground
        // height.
        var tree = Game.InCollect();
        var flower = tree.Find<FlowerBasic>();
        Assert.Equal((0, new Vector3(8.22f, Scenes.Ground, -3.461f)), (flower._flowerId, flower.GlobalPosition));
        var bugs = Bugs(tree);
        // A flower spawns three or four bugs, so either count passes.
        Assert.InRange(bugs.Length, 3, 4);
        // Flower 0 may only give these two types, matching the ranges test below.
        Assert.All(bugs, bug => Assert.Contains(bug._bugType, new[] { BugData.BugType.Kellerassel, BugData.BugType.Maikaefer }));
        Assert.All(bugs, bug => Assert.Equal(Scenes.Ground, bug.GlobalPosition.Y, 0.001f));
        // Start positions are kept so that, after one second, at least one bug must have moved
        // more than 0.3 units on its own.
        var start = bugs.Select(bug => bug.GlobalPosition).ToArray();
        tree.Play("wait 1");
        Assert.Contains(bugs, bug => (bug.GlobalPosition - start[Array.IndexOf(bugs, bug)]).Length() > 0.3f);

        // Pressing, waiting past the 1.6 second hold, then space over a spot far from the flower
        // prints the not-found message, sets no current bug and frees no bug.
        tree.MoveOver(new Vector3(-18, 0, 15));
        Assert.Contains("No bug found", Player.Printed(() => tree.Play("press", "wait 1.6", "space", "wait 1")));
        Assert.Null(GameManager.CurrentBug);
        Assert.All(bugs, bug => Assert.False(bug.Freed));

        // The press is released before the cursor moves, so the second attempt repeats the same
        // press, wait and space sequence.
        tree.Play("release", "wait 1.6");
        tree.MoveOver(flower.GlobalPosition);
        tree.Play("press", "wait 1.6", "space", "wait 0.1");
        // Choosing a bug frees all the others, so exactly one remains, and it is stopped.
        var chosen = Assert.Single(bugs, bug => !bug.Freed);
        Assert.False(chosen.Active);
        Assert.True(tree.Find<MapController>()._removeOnSelect[0].Freed);
        // CurrentBug holds BugData, not a node, so its speed is read back through GetSpeed and
        // compared with the chosen bug's.
        Assert.Equal((chosen._bugType, chosen._speed), (GameManager.CurrentBug._bugType, GetSpeed(GameManager.CurrentBug)));
        // The race scene must replace the collect scene within four seconds.
        tree.RunUntil(() => Game.Loaded("res://Race.tscn"), 4);
        Assert.False(Game.Loaded("res://Collect.tscn"));
        Assert.Equal(0, SceneTree.Errors);
    }

    /// <summary>
    /// Turns BugData into the speed it produces by applying it to a new BugBase that is never added
    /// to the tree.
    /// </summary>
    static float GetSpeed(BugData data)
    {
        var bug = new BugBase();
        data.ApplyData(bug);
        return bug._speed;
    }

    [Fact]
    public void RaceRunsToTheGoalFlowerAndTheWinnerDecidesTheNextScene()
    {
        var tree = Game.InCollect();
        tree.MoveOver(tree.Find<FlowerBasic>().GlobalPosition);
        tree.Play("press", "wait 1.6", "space");
        var collected = GameManager.CurrentBug;
        tree.RunUntil(() => Game.Loaded("res://Race.tscn"), 4);
        var race = tree.Find<RaceController>();
        // The race spawns exactly one flower under _flowerSpawn; it is the goal, carries the
        // CurrentFlower id and sits at the spawn point.
        var goal = race._flowerSpawn.Subtree().OfType<FlowerBasic>().Single();
        Assert.Equal((GameManager.CurrentFlower, race._flowerSpawn.GlobalPosition), (goal._flowerId, goal.GlobalPosition));
        tree.Play("wait 1.6");
        // After the fade, the window has a fixed position and the fade rectangle is fully
        // transparent.
        Assert.Equal((new Vector2I(690, 510), 0f), (tree.Root.Position, GameManager._colorRect.Color.A));

        tree.RunUntil(() => GameManager.SceneSetupComplete, 4);
        var bugs = race._bugsParent.Subtree().OfType<BugBase>().ToArray();
        Assert.Equal(3, bugs.Length);
        // Of the three racers, one is the player's bug, rebuilt from the collected data with the
        // same type and speed.
        Assert.Equal((collected._bugType, GetSpeed(collected)), (race.CurrentBug._bugType, race.CurrentBug._speed));
        // Every racer is biased toward the goal flower.
        Assert.All(bugs, bug => Assert.Equal(goal.GlobalPosition, bug._biasPosition));
        // Rivals' types must be ones the goal flower gives; 200 draws from GetBugs make it very
        // likely every allowed type is in the sample.
        Assert.All(bugs.Where(bug => bug != race.CurrentBug), bug => Assert.Contains(bug._bugType, goal.GetBugs(200).Select(data => data._bugType)));
        Assert.All(bugs, bug => Assert.True(bug.Active));

        // Pressing starts the race. Within 60 seconds a bug wins and stops, and its squared
        // distance to the goal is at most _winDistance.
        tree.Play("press", "wait 1.6");
        tree.RunUntil(() => race.BugWon, 60);
        Assert.False(race.WinnerBug.Active);
        Assert.InRange((race.WinnerBug.GlobalPosition - goal.GlobalPosition).LengthSquared(), 0, race._winDistance);

        tree.Play("space");
        // The winner picks the next scene: the player's own bug leads to Place, a rival back to
        // Collect.
        var next = race.WinnerBug == race.CurrentBug ? "res://Place.tscn" : "res://Collect.tscn";
        tree.RunUntil(() => Game.Loaded(next) && !Game.Loaded("res://Race.tscn"), 6);
        tree.Play("wait 1.6");
        Assert.Equal(0f, GameManager._colorRect.Color.A, 0.001f);
        Assert.Equal(0, SceneTree.Errors);
    }

    [Fact]
    public void PlaceSpaceOverTheGroundPlantsTheCurrentFlowerAndCollectShowsIt()
    {
        var tree = Game.InCollect();
        // Place is loaded straight from collect. It shows flower 0 at its fixed spot and no bugs.
        AppManager.SetSceneAsync("res://Place.tscn");
        tree.RunUntil(() => Game.Loaded("res://Place.tscn") && GameManager.SceneSetupComplete, 3);
        Assert.Equal(new Vector3(8.22f, Scenes.Ground, -3.461f), tree.Find<FlowerBasic>().GlobalPosition);
        Assert.Empty(Bugs(tree));

        // Space over x 30 prints the not-found message and plants nothing, so _flowers keeps its
        // single starting entry.
        tree.MoveOver(new Vector3(30, 0, 0));
        Assert.Contains("No flower found", Player.Printed(() => tree.Play("press", "wait 1.6", "space", "wait 0.5")));
        Assert.Single(GameManager._flowers);

        tree.Play("release", "wait 1.6");
        tree.MoveOver(new Vector3(-5, 0, 4));
        // The id is read before space, because planting appends (id, position) to _flowers, with
        // the position snapped to ground height within 0.05.
        var planted = GameManager.CurrentFlower;
        tree.Play("press", "wait 1.6", "space");
        Assert.Equal(planted, GameManager._flowers[1].Item1);
        Assert.InRange((GameManager._flowers[1].Item2 - new Vector3(-5, Scenes.Ground, 4)).Length(), 0, 0.05f);
        tree.RunUntil(() => Game.Loaded("res://Collect.tscn") && !Game.Loaded("res://Place.tscn"), 6);
        // Only flowers inside the live tree are counted.
        var flowers = tree.Root.Subtree().OfType<FlowerBasic>().Where(flower => flower.IsInsideTree()).ToArray();
        // Collect then shows the starting flower and the planted one, in that order. The planted
        // flower spawns its own three or four bugs, biased toward it.
        Assert.Equal(new[] { 0, planted }, flowers.Select(flower => flower._flowerId));
        Assert.InRange(Bugs(tree).Count(bug => bug._biasPosition == flowers[1].GlobalPosition), 3, 4);
        tree.Play("wait 1.6");
        Assert.Equal(0f, GameManager._colorRect.Color.A, 0.001f);
        Assert.Equal(0, SceneTree.Errors);
    }

    [Fact]
    public void FlowersGiveOnlyTheirBugTypesWithStatsInGernerateRandomsRanges()
    {
        // Five (min, max) pairs per type, in the order _seekDistance, _speed, _turnSpeed,
        // _maxAngleSkip, _visualsSize; for example Kellerassel speed must lie in 1.3 to 1.9.
        var ranges = new System.Collections.Generic.Dictionary<BugData.BugType, float[]>
        {
            [BugData.BugType.Kellerassel] = new[] { 5f, 8f, 1.3f, 1.9f, 1.9f, 2.5f, 0.30f, 0.40f, 1f, 1.4f },
            [BugData.BugType.Maikaefer] = new[] { 7f, 9f, 1.2f, 1.7f, 1f, 2f, 1.20f, 1.50f, 1.3f, 1.7f },
            [BugData.BugType.Marienkaefer] = new[] { 4f, 7f, 1.1f, 1.8f, 0.4f, 1f, 3.0f, 4.0f, 1.2f, 1.4f },
        };
        // Ids 0 and 3 give two types, and ids 1 and 2 give all three. Word order in the string
        // does not matter, because both sides are sorted.
        foreach (var (id, types) in new[] { (0, "Kellerassel Maikaefer"), (1, "Kellerassel Maikaefer Marienkaefer"), (2, "Kellerassel Maikaefer Marienkaefer"), (3, "Maikaefer Kellerassel") })
        {
            var bugs = new FlowerBasic { _flowerId = id }.GetBugs(300);
            // Distinct type names are compared as sorted lists, so a missing type or an extra one
            // both fail.
            Assert.Equal(types.Split().OrderBy(type => type), bugs.Select(data => data._bugType.ToString()).Distinct().OrderBy(type => type));
            foreach (var data in bugs)
            {
                var (bug, range) = (new BugBase(), ranges[data._bugType]);
                data.ApplyData(bug);
                var stats = new[] { bug._seekDistance, bug._speed, bug._turnSpeed, bug._maxAngleSkip, bug._visualsSize };
                // Stat i uses range[2i] and range[2i+1]; for example, i = 1 checks _speed against
                // range[2] and range[3].
                for (var i = 0; i < stats.Length; i++)
                    Assert.InRange(stats[i], range[2 * i], range[2 * i + 1]);
            }
        }
    }

    [Fact]
    public void BugPathsKeepStepsOverTheMaxErrorAndHeadForTheBias()
    {
        var tree = Game.InCollect();
        var bug = Bugs(tree)[0];
        bug.Active = false;
        // The bias sits 10 units along -Z (Godot's Forward) and 5 up, so its flattened direction
        // from origin is straight Forward.
        var origin = bug.GlobalPosition + new Vector3(3, 0, 0);
        bug._biasPosition = origin + new Vector3(0, 5, -10);
        // Over 30 random paths with argument 20, each flattened end stays within 20 degrees of
        // Forward (0.1 slack), origin is dropped, and every step's squared length exceeds
        // _distanceMaxError.
        for (var i = 0; i < 30; i++)
        {
            var path = bug.GetPath(origin, 20);
            Assert.InRange(Vector3.Forward.AngleTo((path[^1] - origin) with { Y = 0 }), 0, Mathf.DegToRad(20.1f));
            Assert.DoesNotContain(origin, path);
            Assert.All(path.Zip(path.Skip(1)), step => Assert.True((step.Second - step.First).LengthSquared() > bug._distanceMaxError));
        }

        // With the bias straight above, no heading is preferred, so at least one of 30 paths ends
        // more than 90 degrees off Forward.
        bug._biasPosition = origin + Vector3.Up;
        Assert.Contains(Enumerable.Range(0, 30), _ => Vector3.Forward.AngleTo(bug.GetPath(origin)[^1] - origin) > Mathf.DegToRad(90));

        // With zero error every raw point is kept: the path starts at origin and each step is 0.5
        // to about 1 long.
        bug._distanceMaxError = 0;
        var raw = bug.GetPath(origin);
        Assert.Equal(origin, raw[0]);
        Assert.All(raw.Zip(raw.Skip(1)), step => Assert.InRange((step.Second - step.First).Length(), 0.5f, 1.001f));
        // 1.1 is above the largest squared step of about 1, so every point is dropped. Activate
        // then prints the no-path message and the bug stays inactive.
        bug._distanceMaxError = 1.1f;
        Assert.Empty(bug.GetPath(origin));
        Assert.Contains("No path found", Player.Printed(bug.Activate));
        Assert.False(bug.Active);
    }

    [Fact]
    public void SpaceWaitsForAWinnerAndOnlyTheFirstBugToArriveWins()
    {
        // Loads Start, puts a Maikaefer in CurrentBug by hand and loads Race directly.
        var tree = Game.Start();
        tree.RunUntil(() => Game.Loaded("res://Start.tscn"), 6);
        GameManager.CurrentBug = BugData.GernerateRandom(BugData.BugType.Maikaefer);
        AppManager.SetSceneAsync("res://Race.tscn");
        tree.RunUntil(() => GameManager.SceneSetupComplete, 6);
        var race = tree.Find<RaceController>();
        var goal = race._flowerSpawn.Subtree().OfType<FlowerBasic>().Single().GlobalPosition;
        var bugs = race._bugsParent.Subtree().OfType<BugBase>().ToArray();
        // Space after the start, with no winner yet, changes nothing: only Race stays loaded.
        tree.Play("press", "wait 1.6", "space", "wait 1");
        Assert.False(race.BugWon);
        Assert.Equal(new[] { "res://Race.tscn" }, AppManager._Instance.loadedScenes.Keys);

        // Moving bug 1 onto the goal makes it the winner within a tenth of a second and stops it.
        bugs[1].GlobalPosition = goal;
        tree.Play("wait 0.1");
        Assert.Equal((true, bugs[1], false), (race.BugWon, race.WinnerBug, bugs[1].Active));
        // A later arrival also stops, but WinnerBug stays bugs[1]. Bug 2 never arrived and keeps
        // running.
        bugs[0].GlobalPosition = goal;
        tree.Play("wait 0.1");
        Assert.Equal((bugs[1], false), (race.WinnerBug, bugs[0].Active));
        Assert.True(bugs[2].Active);
    }
}
