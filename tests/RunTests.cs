/*
 * Runs the Blade mod against the game's hero code: each test starts a run, advances frames with
 * Engine.Run or Engine.Step, and checks the gameplay figure, the log lines and the native
 * components. Start, Figure, Named, Logged and Traced come from the statically imported Run class.
 * Logged returns the lines written while its action runs, and Named finds scene objects by name.
 * Scenarios inside one test call Start again before each block. Static switches such as
 * InstanceFinder.IsServerStarted and TeamManager.IsSoloPlayer are set by hand where a test needs
 * them.
 */
using EasyCharacterMovement;
using Gatekeeper.CameraScripts.HUD.SkillPanelStuff;
using Gatekeeper.Char_Scripts.Base;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.Char_Scripts.Hybrid;
using Gatekeeper.General.InputSystem;
using Gatekeeper.General.InputSystem.Enums;
using Gatekeeper.Infrastructure.Providers.InfoProviders;
using Gatekeeper.Network.Team;
using FishNet;
using System.Reflection;
using UnityEngine;
using Xunit;
using static BladeAlpha.Tests.Run;

namespace BladeAlpha.Tests;

public class RunTests
{
    [Fact]
    public void ClientInitGivesBladeItsFigure()
    {
        // The character prefab's CharManager is given the Hybrid info before StartRun, so the run
        // starts from Hybrid data. The following asserts then show that Blade's own info still
        // ends up on the player.
        var world = MenuTests.Menu();
        world.Menu.SetupMenu();
        var info = DatabaseInfoProvider.Gatekeepers.GetCharacterByType(Blade);
        info.characterPrefab.GetComponentInChildren<CharManager>(true).PlayableCharacterInfo = world.Hybrid;
        var player = world.StartRun(Blade);
        Assert.Same(info, player.PlayableCharacterInfo);
        // The figure is a root object placed at the player's position, not a child of the player.
        var figure = Assert.Single(Named("Blade gameplay visual"));
        Assert.Null(figure.parent);
        Assert.Equal(player.transform.position, figure.position);
        // The figure's scale is the ratio 3.3 / 3.96, about 0.8333, checked to four decimals.
        Assert.Equal(3.3f / 3.96f, figure.localScale.x, 4);
        // Each native renderer must be both disabled and forced off; the assert fails if either
        // one still lets it draw.
        Assert.All(player.charRig.GetComponentsInChildren<Renderer>(true), renderer => Assert.False(renderer.enabled || !renderer.forceRenderingOff));
        var fighter = BladeTick.Get(player);
        Assert.NotNull(fighter);
        // A second ClientInit must leave exactly one figure and the same fighter instance, so init
        // can safely run more than once.
        player.playableCharacterMain.ClientInit();
        Assert.Single(Named("Blade gameplay visual"));
        Assert.Same(fighter, BladeTick.Get(player));
        // Another hero gets nothing.
        var hybrid = world.Level.Spawn(world.Hybrid, Vector3.right * 4, false);
        Assert.Null(BladeTick.Get(hybrid));
        Assert.Single(Named("Blade gameplay visual"));
        Assert.True(hybrid.CharMesh.isVisible);
    }

    [Fact]
    public void ArrivalPlaysOnceInPlaceOfTheNativeParticles()
    {
        var (world, blade) = Start();
        var hybrid = world.Level.Spawn(world.Hybrid, Vector3.right * 4, false);
        // The camera handoff, a second hero's appearance and the native start-appear call all
        // happen inside one logged block. Together they must start the arrival only once.
        var log = Logged(() =>
        {
            world.Appear(blade, cameraHandoff: true);
            world.Appear(hybrid, cameraHandoff: false);
            blade.playableCharacterMain.ClientHandleOnStartAppear();
        });
        Assert.Single(log, line => line.Contains("Blade arrival started"));
        Assert.Contains(log, line => line.Contains("Blade arrival camera handoff"));
        // Blade's native appear particles stay off while the other hero's still play.
        Assert.False(blade.GetComponent<PlayableCharacterParticles>().appearParticles.isPlaying);
        Assert.True(hybrid.GetComponent<PlayableCharacterParticles>().appearParticles.isPlaying);
        Assert.Single(Named("Blade Arrival"));
        log = Logged(() => Engine.Run(3f));
        // With a camera handoff the arrival ends on the camera cue at t=2.7, and its object is
        // removed.
        Assert.Contains(log, line => line.Contains("Blade arrival ended t=2.7") && line.Contains("cue=camera"));
        Assert.Empty(Named("Blade Arrival"));

        // The particles' call first, and no camera call: the fallback ends it.
        (world, blade) = Start();
        log = Logged(() =>
        {
            // This time the native particle call comes first and no camera handoff follows. The
            // arrival still starts once and ends by the fallback at t=3.3, inside the 3.5 s run.
            blade.GetComponent<PlayableCharacterParticles>().ClientPlayAppearPs();
            blade.playableCharacterMain.ClientHandleOnStartAppear();
            Engine.Run(3.5f);
        });
        Assert.Single(log, line => line.Contains("Blade arrival started"));
        Assert.Contains(log, line => line.Contains("Blade arrival ended t=3.3") && line.Contains("cue=fallback"));
        Assert.False(blade.GetComponent<PlayableCharacterParticles>().appearParticles.isPlaying);

        // Death stops it.
        (world, blade) = Start();
        world.Appear(blade, cameraHandoff: true);
        Engine.Run(.5f);
        // Death half a second in must end the arrival with no "arrival ended" line and leave no
        // arrival object.
        log = Logged(() => { blade.ClientHandleDeath(); Engine.Run(3f); });
        Assert.DoesNotContain(log, line => line.Contains("arrival ended"));
        Assert.Empty(Named("Blade Arrival"));
    }

    [Fact]
    public void FigureFollowsTheBodyWithItsGait()
    {
        var (_, blade) = Start();
        var figure = Figure(blade);
        Engine.Run(.2f);
        // Standing still plays Lobby, and the controller is set to custom rotation so the figure
        // can drive facing.
        Assert.Equal("Lobby", figure.Clip);
        Assert.Equal(RotationMode.Custom, blade.Controller.GetRotationMode());
        blade.MovementInput = Vector3.forward;
        Engine.Run(.3f);
        Assert.Equal("Walk", figure.Clip);
        Assert.True(blade.transform.position.z > 3);
        float walked = blade.transform.position.z;
        // One more 1/60 s step lets the figure catch up, so its root z must match the body's z to
        // three places.
        Engine.Step(1 / 60f);
        Assert.Equal(walked, figure.Root.position.z, 3);
        // With sprint on, moving sideways and moving backwards pick different clips, Sprint2 and
        // Sprint4.
        blade.Data.MoveSpeedData.IsSprint = true;
        blade.MovementInput = Vector3.right;
        Engine.Run(.2f);
        Assert.Equal("Sprint2", figure.Clip);
        blade.MovementInput = Vector3.back;
        Engine.Run(.2f);
        Assert.Equal("Sprint4", figure.Clip);
        blade.MovementInput = Vector3.zero;
        Engine.Run(.2f);
        Assert.Equal("Lobby", figure.Clip);
        // It turns toward the controller's facing.
        blade.PlaneRay.Look = Vector3.right;
        Engine.Run(.5f);
        // A look to the right turns both the controller and the figure to a yaw of 90 degrees
        // within half a second.
        Assert.Equal(90, blade.Controller.GetRotation().eulerAngles.y, 1);
        Assert.Equal(90, figure.Root.rotation.eulerAngles.y, 1);
        // Another skill gives the controller its previous mode back.
        blade.playableCharacterMain.Skills.UseSecondSkill();
        Engine.Step(1 / 60f);
        Assert.Equal("CounterMiss", figure.Clip);
        Assert.Equal(RotationMode.OrientRotationToMovement, blade.Controller.GetRotationMode());
    }

    [Fact]
    public void DeathStopsTheSkillAndRevivalReturnsToLocomotion()
    {
        var (_, blade) = Start();
        var figure = Figure(blade);
        // The mover's instance id is the key the ultimate uses in BladeFighter.UltimateMovers.
        int mover = blade.Controller.GetCharacterMovement().GetInstanceID();
        blade.playableCharacterMain.Skills.UseFourthSkill();
        Engine.Run(.3f);
        // During the ultimate Blade cannot take damage; death must restore damage and remove the
        // mover's entry.
        Assert.False(blade.Data.CanTakeDamage);
        blade.ClientHandleDeath();
        Engine.Run(.2f);
        Assert.Equal("Death", figure.Clip);
        Assert.True(blade.Data.CanTakeDamage);
        Assert.False(BladeFighter.UltimateMovers.ContainsKey(mover));
        // After revival the figure is back to Lobby, and skills work again.
        blade.Revive();
        Engine.Run(.1f);
        Assert.Equal("Lobby", figure.Clip);
        blade.playableCharacterMain.Skills.UseSecondSkill();
        Engine.Step(1 / 60f);
        Assert.Equal("CounterMiss", figure.Clip);
    }

    [Fact]
    public void TransitionsStopTheArrivalAndTheUltimate()
    {
        Traced(() =>
        {
            // Each transition is paired with the reason text it must write when it ends the Triple
            // Dash phase.
            foreach (var (reason, call) in new (string, Action<CharManager>)[]
                     {
                         ("level-load", player => player.ClientHandleLevelLoadStarted()), ("run-ended", player => player.OwnerHandleOnGameOver()),
                         ("disabled", player => player.OnDisable()), ("server-stopped", player => player.OnStopServer()),
                         ("destroyed", player => player.OnDestroy())
                     })
            {
                var (world, blade) = Start();
                world.Appear(blade, cameraHandoff: false);
                blade.playableCharacterMain.Skills.UseFourthSkill();
                Engine.Run(.3f);
                // One step after the transition the phase-end line carries the matching reason,
                // damage is back on, and no arrival object is left.
                var log = Logged(() => { call(blade); Engine.Step(1 / 60f); });
                Assert.Contains(log, line => line.Contains("Blade Triple Dash phase end") && line.Contains($"reason={reason}"));
                Assert.True(blade.Data.CanTakeDamage);
                Assert.Empty(Named("Blade Arrival"));
            }
        });

        // A body gone from the world is dropped, and its figure with it.
        var (_, player) = Start();
        var figure = Figure(player);
        // Destroying the whole root removes the fighter entry, and the figure is destroyed with
        // it.
        UnityEngine.Object.Destroy(player.transform.root.gameObject);
        Engine.Run(.05f);
        Assert.Null(BladeTick.Get(player));
        Assert.False(figure.Root);
        // One body added twice: dropping the earlier figure keeps the newer fighter.
        (_, player) = Start();
        figure = Figure(player);
        // Reads the plugin's private static rig through reflection to attach a second figure to
        // the same body.
        var rig = (BladeRig)typeof(Plugin).GetField("rig", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        BladeTick.Add(rig.Attach(player.transform, false, 0), player);
        var newer = BladeTick.Get(player);
        // Destroying the older figure must not remove the newer fighter registered for the same
        // player.
        UnityEngine.Object.Destroy(figure.Root.gameObject);
        Engine.Run(.05f);
        Assert.Same(newer, BladeTick.Get(player));
    }

    [Fact]
    public void NativePathsStandAsideForBladeOnly()
    {
        var (world, blade) = Start();
        var hybrid = world.Level.Spawn(world.Hybrid, Vector3.right * 6, true);
        GameplayInputManager.SetButton(ActionName.Attack, true);
        Engine.Run(.2f);
        GameplayInputManager.SetButton(ActionName.Attack, false);
        // The attack button starts the native attack and charge only on Hybrid; on Blade both stay
        // idle.
        Assert.Equal((false, true), (blade.IsAttacking, hybrid.IsAttacking));
        Assert.Equal(0, ((HybridSkills)blade.playableCharacterMain.Skills).PrimaryCharge);
        Assert.True(((HybridSkills)hybrid.playableCharacterMain.Skills).PrimaryCharge > 0);
        Engine.Run(2f);
        foreach (var player in new[] { blade, hybrid })
        {
            var skills = player.playableCharacterMain.Skills;
            skills.UseFirstSkill(); skills.UseSecondSkill(); skills.UseThirdSkill(); skills.UseFourthSkill();
        }
        // Calling all four native skills leaves Blade's LastUsedSkill at None, while Hybrid's ends
        // at its ultimate.
        Assert.Equal(SkillType.None, blade.playableCharacterMain.Skills.LastUsedSkill);
        Assert.Equal(SkillType.Skill4Ultimate, hybrid.playableCharacterMain.Skills.LastUsedSkill);
        // Hybrid's death-avoiding passive saves Hybrid, not Blade.
        (world, blade) = Start();
        hybrid = world.Level.Spawn(world.Hybrid, Vector3.right * 6, true);
        blade.TakeDamage(hybrid, 1000, Gatekeeper.Utility.DamageType.Melee, false, false, false);
        hybrid.TakeDamage(blade, 1000, Gatekeeper.Utility.DamageType.Melee, false, false, false);
        // The same 1000 damage kills Blade but leaves Hybrid alive at 1 health.
        Assert.Equal((false, true), (blade.IsActiveAndAlive, hybrid.IsActiveAndAlive));
        Assert.Equal(1, hybrid.Data.HealthData.CurrentHealth);

        // A press reaches the fighter only for the owner, alive, in a run this process hosts alone.
        foreach (var (server, solo) in new[] { (false, true), (true, false) })
        {
            (world, blade) = Start();
            (InstanceFinder.IsServerStarted, TeamManager.IsSoloPlayer) = (server, solo);
            // With one of the two flags off, two presses write the local-host warning only once,
            // and the figure stays in Lobby.
            var log = Logged(() =>
            {
                blade.playableCharacterMain.Skills.UseSecondSkill();
                blade.playableCharacterMain.Skills.UseThirdSkill();
                Engine.Step(1 / 60f);
            });
            Assert.Single(log, line => line.Contains("[Warning:Blade Alpha] Blade 0.1 active skills are enabled only in verified local-host solo runs."));
            Assert.Equal("Lobby", Figure(blade).Clip);
        }
        (InstanceFinder.IsServerStarted, TeamManager.IsSoloPlayer) = (true, true);
        var figure = Figure(blade);
        var remote = world.Level.Spawn(DatabaseInfoProvider.Gatekeepers.GetCharacterByType(Blade), Vector3.right * 6, false);
        remote.playableCharacterMain.Skills.UseSecondSkill();
        blade.ClientHandleDeath();
        blade.playableCharacterMain.Skills.UseSecondSkill();
        Engine.Step(1 / 60f);
        Assert.NotEqual("CounterMiss", Figure(remote).Clip);
        Assert.Equal("Death", figure.Clip);
    }
}
