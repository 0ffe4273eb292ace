using Xunit;
using static Host;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void AMissingBundleIsLoggedAndNothingElseHappens()
    {
        var output = Run(Level + "spawn 0 0 0\n", plugins: PluginsWith(null));
        Assert.Contains("Could not load asset bundle", output);
        Assert.DoesNotContain("loaded", output);
        Assert.Contains("No Enemy - Rrambaduli in the director's pools.", output);
    }

    [Fact]
    public void ASecondBiteAtAPlayerJustBeyondTheHeadsReachMisses()
    {
        // The first bite starts with Alice 1.1 m ahead; she then steps back to 3.3 m, within a second bite's 3.4 m.
        var output = Run(Level + "player Alice 0 0 2\nspawn 0 0 0\nwait 3\nplayer Alice 0 0 4.2\nwait 2\n",
            "[Internal]\nConfigVersion = 2\n[Combat]\nBiteDamage = 40\n");
        output.After("player Alice 0 0 4.2").InOrder("Bite[LR] -> Bite[LR]", "Bite[LR] -> Chase");
        Assert.Equal(1, output.Count("takes 40"));
    }

    [Fact]
    public void NoticeComesFromAGrabOrAHurtWhileCalm_AndALongChaseLeaves()
    {
        const string hidden = Level + "box 0 1.5 6 10 3 0.4\nplayer Alice 0 0 10\nspawn 0 0 0\nwait 1.5\n";
        Run(hidden + "grab Alice\nwait 1.5\n").InOrder("> grab Alice", "Idle -> Notice", "Notice -> Chase");
        Run(hidden + "hit 10\nwait 1.5\n").InOrder("> hit 10", "Idle -> Notice", "Notice -> Chase");
        // No bite and no laser can start, so the chase runs out.
        Run(Level + "player Alice 0 0 10\nspawn 0 0 0\nwait 40\n", "[Internal]\nConfigVersion = 2\n[Combat]\nBiteRange = -1\n[Laser]\nRangeMin = 99\n")
            .InOrder("Notice -> Chase", "Chase -> Leave");
    }

    [Fact]
    public void AVoiceGroupWithNoClipsPlaysNothing()
    {
        var bundle = string.Join('\n', File.ReadLines(Path.Combine(Plugins, "rrambaduli")).Where(l => !l.Contains("rr_vo_notice")));
        var output = Run(Level + "player Alice 0 0 10\nspawn 0 0 0\nwait 1.5\nhit 10\nwait 1.5\n", plugins: PluginsWith(bundle));
        // Nor does it start the voice cooldown: the hurt line right after still plays.
        output.InOrder("Idle -> Notice", "> hit 10", "rr_vo_hurt", "Notice -> Chase");
        Assert.DoesNotContain("rr_vo_notice", output);
    }
}
