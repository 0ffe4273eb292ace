/*
 * Each test feeds a script of commands and optional config text to Host's Run, then checks the
 * printed log for state changes, sounds, damage and saved settings. InOrder takes regex patterns,
 * which is why some brackets, dots and parentheses are escaped. After slices the log past a
 * command, and Count counts occurrences. Runs given a folder read and write the config file there,
 * so a later run sees what an earlier one saved.
 */
using Xunit;
using static Host;

/// <summary>One test a job of the plug-in (shared/JOBS.md), through the example host.</summary>
public class JobTests
{
    /// <summary>
    /// Stands between the enemy spawned at the origin and a player further along z, so it blocks
    /// sight and the beam in the tests that add it.
    /// </summary>
    private const string Wall = "box 0 1.5 6 10 3 0.4\n";
    /// <summary>
    /// Alice stays too far for a bite but in sight, so the chase leads to the laser first.
    /// </summary>
    private const string AliceInSight = Level + "player Alice 0 0 10\nspawn 0 0 0\n";

    [Fact]
    public void Load_BindsTheSettingsAndResetsTheBiteOnceWhileConfigVersionIsBelow2()
    {
        // Alice stands close enough that a bite lands within the three seconds.
        const string bite = Level + "player Alice 0 0 2\nspawn 0 0 0\nwait 3\n";
        var folder = Directory.CreateTempSubdirectory().FullName;
        // No ConfigVersion is given, so loading replaces the bite value of 50 with 100 and writes
        // version 2, which is why the first run logs 100.
        var first = Run(bite, "[Combat]\nBiteDamage = 50\n", folder);
        var cfg = File.ReadAllText(Path.Combine(folder, "rrambaduli.twinheads.cfg"));
        Assert.Contains("Rrambaduli 1.1.0 loaded", first);
        Assert.Contains("Alice takes 100", first);
        foreach (var line in new[] { "Enabled = True", "BiteDamage = 100", "TurnRate = 55", "VoiceVolume = 0.9", "OnlyRrambaduliSpawns = False", "ConfigVersion = 2" })
            Assert.Contains(line, cfg);
        // Once the version is 2, a bite value set back by the player stays.
        File.WriteAllText(Path.Combine(folder, "rrambaduli.twinheads.cfg"), cfg.Replace("BiteDamage = 100", "BiteDamage = 50"));
        // This run gets no config text and reads the edited file from the same folder.
        Assert.Contains("Alice takes 50", Run(bite, folder: folder));
    }

    [Fact]
    public void Register_AddsATier3EnemyWithTheSlowWalkersRarityBuiltFromTheSettings()
    {
        var output = Run("spawn 0 0 0\nstatus\n", "[Combat]\nHealth = 300\n");
        // The new enemy's entry shows the Slow Walker's rarity, so both share that rarity.
        Assert.Contains("Tier 3: Enemy - Slow Walker (Rarity of Enemy - Slow Walker), Enemy - Rrambaduli (Rarity of Enemy - Slow Walker)\n", output);
        Assert.Contains("Converted 1 materials to the game's enemy shader.", output);
        Assert.Contains("health 300", output);

        Assert.DoesNotContain("Enemy - Rrambaduli", Run("", "[General]\nEnabled = false\n"));
        // Without this base enemy, registration is skipped entirely.
        var noThrower = Run("", args: ["--remove", "Enemy - Valuable Thrower"]);
        Assert.Contains("Base enemy 'Enemy - Valuable Thrower' not found", noThrower);
        Assert.DoesNotContain("Enemy - Rrambaduli", noThrower);
    }

    [Fact]
    public void TestingMode_LeavesRrambaduliAloneInEveryPool()
    {
        // With the flag on, each of the three tiers lists only the new enemy.
        var output = Run("", "OnlyRrambaduliSpawns = true\n");
        Assert.Contains("OnlyRrambaduliSpawns is ON", output);
        for (var tier = 1; tier <= 3; tier++)
            Assert.Contains($"Tier {tier}: Enemy - Rrambaduli (Rarity of Enemy - Slow Walker)\n", output);
    }

    [Fact]
    public void LifeCycle_RoamsLeavesDespawnsAndSpawnsAgain()
    {
        // After roaming, leaving and despawning, a respawn at a new position must replay the spawn
        // sequence there.
        var output = Run(Level + "spawn 0 0 0\nwait 20\nleave\nwait 2\ndespawn\nwait 1\nspawn 3 0 3\nwait 1.5\n");
        output.InOrder("Spawn -> Idle", "Idle -> Roam", "Roam -> Idle", "> leave", "-> Leave", "Leave -> Despawn",
            "rr_neck_stretch", "Despawn -> Spawn", "rr_spawn at \\(3.00, 0.00, 3.00\\)", "Spawn -> Idle");
    }

    [Fact]
    public void Hearing_InvestigatesANoiseWithinRangeTimesHearingMultiplierOnly()
    {
        // 8 m is beyond 5 × 1.5; 7 m is within.
        var output = Run(Level + "spawn 0 0 0\nwait 1.5\nnoise 8 0 0 5\nwait 0.1\nnoise 7 0 0 5\nwait 12\n");
        // The slice between the two noise commands must hold no Investigate, so the farther noise
        // was ignored.
        Assert.DoesNotContain("Investigate", output.After("noise 8 0 0 5").Split("> noise 7")[0]);
        output.After("noise 7 0 0 5").InOrder("Idle -> Investigate", "rr_vo_search", "Investigate -> Idle");
    }

    [Fact]
    public void NoticeAndChase_SearchesWhereTheTargetWasLastSeen()
    {
        // Alice steps behind the east wall, then, unseen, behind the west one.
        var output = Run(Level + "box 5 1.5 0 0.4 3 8\nbox -5 1.5 0 0.4 3 8\nplayer Alice 0 0 4\nspawn 0 0 -6\nwait 2.6\n" +
                         "player Alice 8 0 0\nwait 1\nplayer Alice -8 0 0\nwait 9\nstatus\n");
        // The investigate point has x near 4, close to the east wall where Alice was last seen,
        // not the west one where she went unseen.
        output.InOrder("Idle -> Notice", "Notice -> Chase", "Chase -> Investigate", "host: Investigate at \\(4\\.");
    }

    [Fact]
    public void Bite_HitsOnceAHeadAndCombosTwoBitesAtMost()
    {
        // Version 2 keeps the bite value of 40 from being reset, so health goes 100, 60, 20.
        var output = Run(Level + "player Alice 0 0 2\nspawn 0 0 0\nwait 6\n", "[Internal]\nConfigVersion = 2\n[Combat]\nBiteDamage = 40\n");
        output.InOrder("Chase -> Bite[LR]", "Alice takes 40 from enemy 0, health 60", "Bite[LR] -> Bite[LR]",
            "Alice takes 40 from enemy 0, health 20", "Bite[LR] -> Chase");
        // Singleline lets the lazy match span lines, and it stops at the first combo's end.
        var combo = System.Text.RegularExpressions.Regex.Match(output, "Chase -> Bite.*?Bite[LR] -> Chase", System.Text.RegularExpressions.RegexOptions.Singleline).Value;
        Assert.Equal(1, combo.Count("Bite[LR] -> Bite[LR]"));
        Assert.Equal(2, combo.Count("takes 40"));
    }

    [Fact]
    public void Laser_ChargesFiresAndHurtsOncePerFiringButNotThroughAWall()
    {
        var output = Run(AliceInSight + "wait 6\n");
        output.InOrder("Chase -> LaserCharge", "LaserCharge -> LaserFire", "Alice takes 30", "LaserFire -> Chase");
        Assert.Equal(1, output.Count("takes 30"));
        // A wall set up during the charge stops the beam.
        var walled = Run(AliceInSight + "wait 3.5\n" + Wall + "wait 2.5\n");
        walled.After("box 0 1.5 6").InOrder("LaserCharge -> LaserFire", "LaserFire -> Chase");
        Assert.DoesNotContain("takes", walled);
    }

    [Fact]
    public void StunAndDeath_StunEndsALaserWithHalfItsCooldownAndDeathDespawns()
    {
        // Slow, so that he is still in laser range when the cooldown is over.
        var output = Run(AliceInSight + "wait 4.5\nstun 0.5\nwait 3.6\nhit 450\n", "[Movement]\nChaseSpeed = 0.5\n");
        output.After("stun 0.5").InOrder("rr_vo_stun", "LaserFire -> Chase", "Chase -> LaserCharge", "> hit 450");
        output.After("hit 450").InOrder("\\[Camera\\] shake 6", "\\[Particles\\] Particle Impact", "\\[Particles\\] Particle Bits",
            "\\[Particles\\] Particle Directional Bits", "rr_fall", "rr_vo_death", "rr_neck_stretch");
    }

    [Fact]
    public void Multiplayer_TheClientsCopyFollowsTheHost()
    {
        // Alice steps aside during the charge, so the aim that the client shows is the host's.
        var output = Run("client\n" + AliceInSight + "wait 3.6\nplayer Alice 2 0 10\nwait 1\nstatus\n");
        // Group 1 captures the host's aim text, which the client line must repeat exactly.
        var aim = System.Text.RegularExpressions.Regex.Match(output, "host: LaserFire at .*?, (aim .*?),").Groups[1].Value;
        Assert.Contains($"client: LaserFire at (0.00, 1.10, 0.00), {aim}", output);
        output.InOrder("\\[client\\] \\[Sound\\] rr_vo_notice", "\\[client\\] \\[Sound\\] rr_laser_charge", "\\[client\\] \\[Sound\\] rr_laser_hit");
        // The client's copy deals no damage.
        Assert.DoesNotContain("[client] [Damage]", output);
    }

    [Fact]
    public void Voices_ChatterNearAPlayerAtVoiceVolume()
    {
        // The wall keeps Alice unseen while she is near enough for chatter at the set volume.
        var output = Run(Level + Wall + "player Alice 0 0 12\nspawn 0 0 0\nwait 10\n", "[Audio]\nVoiceVolume = 0.5\n");
        Assert.Matches("rr_vo_idle_\\d at .*, volume 0.50", output);
    }

    [Fact]
    public void Visuals_PlayTheChargeTheBeamLoopFootstepsAndTheBitingNeck()
    {
        Run(AliceInSight + "wait 8\n").InOrder("rr_laser_charge", "rr_laser_fire loops", "rr_laser_fire stops", "rr_step",
            "Chase -> Bite", "rr_neck_stretch", "\\[Sound\\] rr_bite");
    }

    [Fact]
    public void StairAssist_LiftsTheBodyOntoAStepButNotAWall()
    {
        // A 1 m tall box to the east acts as a wall and a 0.3 m box to the west as a step.
        var output = Run(Level + "box 4 0.5 0 0.4 1 4\nbox -4 0.15 0 1.5 0.3 4\nspawn 0 0 0\nwait 1.5\nnoise 6 0 0 5\nwait 10\nstatus\n" +
                         "noise -6 0 0 8\nwait 8\nstatus\n");
        // The body sits at height 1.10 on the floor; it stops at x 3.47 before the wall but rises
        // to 1.40 (1.10 + 0.30) on the step.
        output.InOrder("host: Idle at \\(3.47, 1.10, 0.00\\)", "host: Investigate at \\(-5.\\d\\d, 1.40, 0.00\\)");
    }
}
