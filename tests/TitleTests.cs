/*
 * Follows the title from launch: the shader alpha climbs to 1 by 1.5 seconds, the intro's Progress
 * reaches about 3, and Start is not yet loaded. Alpha then falls, Start loads, alpha reaches 0,
 * and the title and launch screen are freed, leaving a StartupBehaviour in the tree.
 */
using Godot;
using Xunit;

public class TitleTests
{
    [Fact]
    public void TitleFadesInLoadsStartFadesOutAndHandsOver()
    {
        var tree = Game.Start();
        var title = tree.Find<TitleSequence>();
        var intro = tree.Find<BugsIntro>();
        var alpha = (ShaderMaterial)title._titleName.Material;

        tree.Play("wait 0.5");
        Assert.InRange(alpha.GetShaderParameter("alpha").AsSingle(), 0.3f, 0.7f);
        tree.Play("wait 1");
        Assert.Equal(1f, alpha.GetShaderParameter("alpha").AsSingle());
        Assert.Equal(3f, intro.Progress, 0.1f);
        Assert.False(Game.Loaded("res://Start.tscn"));

        tree.Play("wait 2");
        Assert.InRange(alpha.GetShaderParameter("alpha").AsSingle(), 0.3f, 0.7f);
        tree.RunUntil(() => Game.Loaded("res://Start.tscn"), 1);
        tree.Play("wait 0.1");
        Assert.Equal(0f, alpha.GetShaderParameter("alpha").AsSingle());
        Assert.True(title.Freed && title._launchScreen.Freed);
        Assert.NotNull(tree.Find<StartupBehaviour>());
        Assert.Equal(0, SceneTree.Errors);
    }
}
