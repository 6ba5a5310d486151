// Drives SniperBT as example/ does, through the stand-in host in stubs/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using Xunit;

namespace SniperBT.Tests
{
    public class SniperBTTests
    {
        // Where the bullet camera (FOV 25) stood at each wait.
        private readonly List<Vector3> flight = new List<Vector3>();

        public SniperBTTests()
        {
            Game.TimeScale = 1;
            Function.Calls.Clear();
            Camera.Active = null;
        }

        // SniperBT in a game folder with the shipped files or the given ini, a sniper rifle in hand
        // and a target straight ahead.
        private SniperBT Start(string ini = null, float distance = 60, float height = 0)
        {
            // The files built next to the tests are copied into a folder under the temp directory,
            // which becomes the current directory, so the script's relative scripts/ paths find
            // them.
            string shipped = AppDomain.CurrentDomain.BaseDirectory + "/scripts/";
            Directory.CreateDirectory(Path.GetTempPath() + "/SniperBT-tests/scripts/SniperSounds");
            Directory.SetCurrentDirectory(Path.GetTempPath() + "/SniperBT-tests");
            // With no sound card Mono's player spins on forever, so the heartbeat goes to ALSA's null device.
            File.WriteAllText("asound.conf", "pcm.!default { type null }\n");
            Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.GetFullPath("asound.conf"));
            File.Copy(shipped + "SniperSounds/Heart.wav", "scripts/SniperSounds/Heart.wav", true);
            // A given ini text replaces the shipped one entirely, so any setting it leaves out
            // falls back to the default passed by the script.
            File.WriteAllText("scripts/SniperBT.ini", ini ?? File.ReadAllText(shipped + "SniperBT.ini"));
            SniperBT script = new SniperBT();
            script.Player.Character.Weapons.CurrentType = Weapon.SniperRifle_M40A1;
            script.Player.TargetedPed = new Ped { Position = new Vector3(0, distance, height) };
            script.Waiting = () =>
            {
                if (Camera.Active != null && Camera.Active.FOV == 25)
                {
                    flight.Add(Camera.Active.Position);
                    // Fails the test once 99 positions have been recorded, so a flight that never
                    // ends cannot hang it.
                    Assert.True(flight.Count < 99);
                }
            };
            return script;
        }

        private static void Tick(SniperBT script, bool attack = false)
        {
            // Attack is held for this one tick only and released right after it.
            if (attack)
            {
                Game.PressedKeys.Add(GameKey.Attack);
            }
            script.RaiseTick();
            Game.PressedKeys.Clear();
        }

        // Presses the key and ticks until time is back to 1; returns each tick's time scale.
        private static List<float> Cycle(SniperBT script, Keys key)
        {
            List<float> scales = new List<float>();
            script.PressKey(key);
            // The loop runs at least two ticks, so a key that starts nothing still gives two
            // scales of 1, and it never runs more than 150.
            do
            {
                Tick(script);
                scales.Add(Game.TimeScale);
            }
            while (scales.Count < 150 && (scales.Count < 2 || Game.TimeScale != 1));
            return scales;
        }

        private static List<object> Args(string native)
        {
            // The first argument of each call of that native, oldest first.
            return Function.Calls.Where(c => c.Key == native).Select(c => c.Value[0]).ToList();
        }

        private static bool HeartbeatPlayed(SniperBT script)
        {
            // The private field is read by reflection; SpinUntil polls for up to one second until
            // the player has loaded its sound, and returns false if it never does.
            FieldInfo sound = typeof(SniperBT).GetField("liczenieSound", BindingFlags.NonPublic | BindingFlags.Instance);
            return SpinWait.SpinUntil(() => ((SoundPlayer)sound.GetValue(script)).IsLoadCompleted, 1000);
        }

        [Fact]
        public void Load_ReadsSettingsBindsTheKeyAndRegistersTicks()
        {
            SniperBT script = Start("[SETTINGS]\nACTIVACTION_KEY=K\n");

            // Once the ini names K, X is no longer bound, so it gives only the two-tick minimum
            // and calls no natives.
            Assert.Equal(2, Cycle(script, Keys.X).Count);
            Assert.Empty(Function.Calls);
            Assert.Equal(72, Cycle(script, Keys.K).Count);
            Assert.Equal(1.105f, (float)Args("SET_SNIPER_ZOOM_FACTOR")[0], 3);
        }

        [Theory]
        [InlineData(Weapon.SniperRifle_M40A1, false, false, true)]
        [InlineData(Weapon.SniperRifle_Basic, false, false, true)]
        [InlineData(Weapon.Episodic_15, false, false, true)]
        [InlineData(Weapon.Pistol, false, false, false)]
        [InlineData(Weapon.SniperRifle_M40A1, true, false, false)]
        [InlineData(Weapon.SniperRifle_M40A1, false, true, false)]
        public void Activate_StartsOnlyWithASniperRifleOnFoot(Weapon weapon, bool inVehicle, bool ragdoll, bool starts)
        {
            SniperBT script = Start();
            script.Player.Character.Weapons.CurrentType = weapon;
            script.Player.Character.InVehicle = inVehicle;
            script.Player.Character.isRagdoll = ragdoll;

            // A cycle longer than the two-tick minimum means the slow motion started.
            Assert.Equal(starts, Cycle(script, Keys.X).Count > 2);
        }

        [Fact]
        public void SlowMotionCycle_FallsHoldsClimbsAndResets()
        {
            SniperBT script = Start();

            List<float> scales = Cycle(script, Keys.X);

            // Index 1 is the second tick and index 50 the fifty-first, so the scale has already
            // started to fall and is then held at its floor.
            Assert.Equal(.96f, scales[1], 3);
            Assert.Equal(.12f, scales.Min(), 3);
            Assert.Equal(.12f, scales[50], 3);
            Assert.Equal(72, scales.Count);
            List<object> zoom = Args("SET_SNIPER_ZOOM_FACTOR");
            Assert.True((float)zoom.Max() > 1.3f);
            Assert.Equal(1.1f, zoom.Last());
            Assert.Equal(1, Args("DISPLAY_HUD").Last());
            Assert.Equal(1, Args("DISPLAY_RADAR").Last());
            Assert.True(HeartbeatPlayed(script));
            // One more tick after the cycle leaves the scale at 1, and a second press runs a full
            // cycle of the same length again.
            Tick(script);
            Assert.Equal(1f, Game.TimeScale);
            Assert.Equal(72, Cycle(script, Keys.X).Count);
        }

        [Fact]
        public void EnemyCamera_ShowsTheTargetOnAShotInSlowMotion()
        {
            SniperBT script = Start(distance: 20);
            Ped target = script.Player.TargetedPed;
            // A shot before slow motion, and then one with no targeted ped, must show no camera
            // and must never hide the HUD.
            Tick(script, true);
            script.PressKey(Keys.X);
            Tick(script);
            script.Player.TargetedPed = null;
            Tick(script, true);
            Assert.Null(Camera.Active);
            Assert.Empty(Args("DISPLAY_HUD"));

            script.Player.TargetedPed = target;
            Tick(script, true);

            Assert.Equal(40, Camera.Active.FOV);
            // The stub adds offsets as they are, so with the target at (0, 20, 0) the camera sits
            // at offset (2, 2, 1) from it.
            Assert.Equal(new Vector3(2, 22, 1), Camera.Active.Position);
            Assert.Same(target, Camera.Active.Target);
            Assert.Equal(new object[] { 0 }, Args("DISPLAY_HUD"));
            Assert.Equal(new object[] { 0 }, Args("DISPLAY_RADAR"));
        }

        [Fact]
        public void BulletCamera_FliesToAFarTargetOnEachShot()
        {
            SniperBT script = Start();
            script.PressKey(Keys.X);
            for (int shot = 0; shot < 2; shot++)
            {
                flight.Clear();
                // The second shot moves the target 10 sideways, about 60.8 away, yet the camera
                // still flies straight along +Y and takes 28 steps instead of 25.
                script.Player.TargetedPed.Position = new Vector3(10 * shot, 60, 0);
                Tick(script, true);

                Assert.Equal(25 + 3 * shot, flight.Count);
                for (int step = 0; step < flight.Count; step++)
                {
                    // Positions are compared as text rounded to two decimals, so float error from
                    // adding up the steps cannot fail the match; step 24, for example, lies at Y
                    // 56.
                    Assert.Equal(new Vector3(0, 3.2f + 2.2f * step, .4f).ToString(), flight[step].ToString());
                }
                // After the flight, the enemy camera with FOV 40 is the one that stays active.
                Assert.Equal(40, Camera.Active.FOV);
            }
        }

        [Theory]
        [InlineData(20f, 0f)]
        [InlineData(60f, 1f)]
        [InlineData(60f, -1.5f)]
        public void BulletCamera_NotForANearTargetOrOneOutOfHeight(float distance, float height)
        {
            SniperBT script = Start(distance: distance, height: height);
            script.PressKey(Keys.X);
            Tick(script, true);

            // Whether the target is near at 20, or 1 above or 1.5 below at 60, the bullet camera
            // records nothing, but the enemy camera still shows.
            Assert.Empty(flight);
            Assert.Equal(40, Camera.Active.FOV);
        }

        [Fact]
        public void Settings_FalseTurnsEachPartOff()
        {
            SniperBT script = Start("[SETTINGS]\nSOUND-MOD=false\nENEMY-CAM=false\nMOREZOOM_IN_SCOPE=false\nBULLET-CAM=false\n");
            script.PressKey(Keys.X);
            Tick(script, true);
            Assert.Null(Camera.Active);
            Assert.Empty(flight);

            // With every part off, the cycle still runs but lasts 71 ticks, sets no zoom, never
            // hides the HUD, and the heartbeat sound never finishes loading.
            Assert.Equal(71, Cycle(script, Keys.X).Count);
            Assert.Empty(Args("SET_SNIPER_ZOOM_FACTOR"));
            Assert.DoesNotContain(0, Args("DISPLAY_HUD"));
            Assert.False(HeartbeatPlayed(script));
        }
    }
}
