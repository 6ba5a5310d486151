/*
 * Pressing the bound key while holding one of three sniper rifles, alive, on foot and not
 * ragdolling, starts a slow-motion sequence that two tick handlers then drive. SlowMotion ramps
 * the game time scale down to a hold, keeps it there for 30 ticks, then ramps it back to 1 and
 * resets its state, which ends the sequence. While the sequence runs, SniperCam reacts to the fire
 * key when a ped is targeted. It switches to a camera beside the target and, for distant targets
 * below the shooter, first flies a second camera forward from the player. Both handlers share the
 * slowly flag and the time value.
 */
using System;
using GTA;
using GTA.Native;
using System.IO;
using System.Windows.Forms;

namespace SniperBT
{
    public class SniperBT : Script
    {
        /// <summary>
        /// Set by BulletTimeON; while true both tick handlers do their work, and SlowMotion clears
        /// it once time climbs past 1.
        /// </summary>
        private bool slowly = false;
        /// <summary>
        /// One-shot guard so the heartbeat sound plays only on the first slow-motion tick of each
        /// sequence.
        /// </summary>
        private bool gosound = true;
        /// <summary>
        /// True in the rising phase; it turns the 0.04 per-tick decrement back on, which the 0.08
        /// increase outweighs.
        /// </summary>
        private bool goup = false;
        /// <summary>
        /// Set once time drops below 0.15; it stops the decrement and starts the freze count.
        /// </summary>
        private bool timefreze = false;
        private bool sound_enable;
        private bool enemyCam_enable;
        private bool bulletCam_enable;
        private bool zoom_enable;
        private float floatZCam;
        private float floatZtarget;
        /// <summary>
        /// Time scale written to the game each slow-motion tick: 1.0, 0.96, ... down to 0.12, where
        /// it holds.
        /// </summary>
        private float time = 1.0f;
        /// <summary>
        /// Forward offset of the bullet camera from the player, grown inside the flight loop.
        /// </summary>
        private float gofoward = 1.0f;
        private float zoom_factor = 1.1f;
        /// <summary>
        /// Counts ticks spent in the hold; at 30 the rising phase begins.
        /// </summary>
        private int freze = 0;

        private Ped sniperTarget;
        private System.Media.SoundPlayer liczenieSound;
        private Keys game_key;
        private Camera enemyCam, bulletCam;

        public SniperBT()
        {
            enemyCam = new Camera();
            bulletCam = new Camera();
            liczenieSound = new System.Media.SoundPlayer();
            // The sound file is read whole into memory at start-up; if it is absent the FileStream
            // throws and construction fails.
            liczenieSound.Stream = new MemoryStream(loadFile(@"./scripts/SniperSounds/Heart.wav"));

            //Setings
            sound_enable = Settings.GetValueBool("SOUND-MOD", "SETTINGS", true);
            enemyCam_enable = Settings.GetValueBool("ENEMY-CAM", "SETTINGS", true);
            zoom_enable = Settings.GetValueBool("MOREZOOM_IN_SCOPE", "SETTINGS", true);
            bulletCam_enable = Settings.GetValueBool("BULLET-CAM", "SETTINGS", true);
            game_key = Settings.GetValueKey("ACTIVACTION_KEY", "SETTINGS", Keys.T);
            Tick += new EventHandler(SlowMotion);
            Tick += new EventHandler(SniperCam);
            BindKey(Settings.GetValueKey("ACTIVACTION_KEY", "SETTINGS", Keys.X), new KeyPressDelegate(BulletTimeON));
        }

        private void BulletTimeON() // Time Control
        {
            Weapon playerWeapon = Player.Character.Weapons.CurrentType;
            // Only these three weapon types can start the effect; with any other weapon the key
            // does nothing.
            if (playerWeapon == Weapon.SniperRifle_M40A1 || playerWeapon == Weapon.SniperRifle_Basic || playerWeapon == Weapon.Episodic_15)
            {
                if (Player.Character.isAliveAndWell && !Player.Character.isInVehicle() && !Player.Character.isRagdoll)
                {
                    // The bullet camera gets a narrower field of view than the target camera, 25
                    // against 40.
                    slowly = true;
                    enemyCam.FOV = 40;
                    bulletCam.FOV = 25;
                }
            }
        }

        private void SniperCam(object sender, EventArgs e) 
        {
            if (slowly)
            {
                // The target is re-read every tick, so nothing happens on ticks where no ped is
                // aimed at.
                sniperTarget = Player.GetTargetedPed();
                if (sniperTarget != null)
                {
                    if (Game.isGameKeyPressed(GameKey.Attack))
                    {
                        // Offsets are in each ped's own frame: the target camera sits 2, 2, 1 from
                        // the target, the bullet camera 1 unit ahead of the player and 0.1 up.
                        enemyCam.Position = sniperTarget.GetOffsetPosition(new Vector3(2, 2, 1));
                        bulletCam.Position = Player.Character.GetOffsetPosition(new Vector3(0.0f, 1.0f, 0.1f));

                        bulletCam.LookAt(sniperTarget);
                        enemyCam.LookAt(sniperTarget);

                        floatZCam = bulletCam.Position.Z;
                        floatZtarget = sniperTarget.Position.Z;

                        if (enemyCam_enable)
                        {
                            Function.Call("DISPLAY_HUD", 0);
                            Function.Call("DISPLAY_RADAR", 0);
                        }

                        // The flight runs only for targets beyond 34 units and lower than the
                        // bullet camera; after the subtraction floatZCam is the height gap, e.g.
                        // camera Z 10.5 over target Z 10.0 gives 0.5, under 1.2, so the flight
                        // runs, while a gap of 2 skips it.
                        if (Player.Character.Position.DistanceTo(sniperTarget.Position) > 34 && floatZCam > floatZtarget && bulletCam_enable)
                        {
                            floatZCam -= floatZtarget;
                            if (floatZCam < 1.2f) 
                            {
                                Game.TimeScale = time;
                                bulletCam.Activate();
                                // This loop blocks the tick. Each step moves the camera 2.2 units
                                // further ahead of the player and waits 1 ms, stopping once the
                                // camera is within 6 units of the target or as far ahead as it.
                                do
                                {
                                    gofoward += 2.2f;
                                    bulletCam.Position = Player.Character.GetOffsetPosition(new Vector3(0.0f, gofoward, 0.4f));
                                    Wait(1); //0.001 Sec = 1 ms
                                } while (bulletCam.Position.DistanceTo(sniperTarget.Position) > 6 && gofoward < Player.Character.Position.DistanceTo(sniperTarget.Position));
                                bulletCam.Deactivate();
                            }
                        }
                        // Reset after every fire tick so the next flight starts again 1 unit
                        // ahead.
                        gofoward = 1.0f;
                        if (enemyCam_enable)
                        {
                            // Activated after the flight so the view ends on the target camera;
                            // SlowMotion deactivates it in the rising phase.
                            enemyCam.Activate();
                        }
                    }
                }
            }
        }

        private void SlowMotion(object sender, EventArgs e)
        {
            if (slowly)
            {
                if (gosound) 
                {
                    if (sound_enable)
                    {
                        liczenieSound.Play();
                    }
                    gosound = false;
                }

                // The scale applied is last tick's value; the change below takes effect next tick.
                Game.TimeScale = time;
                if (!timefreze || goup)
                {
                    time -= .04f;
                }
                if(zoom_enable)
                {
                    // Zoom rises 0.005 per tick; in the hold the 0.00125 cut below leaves a net
                    // 0.00375 rise, and in the rising phase the 0.00875 cut makes a net 0.00375
                    // fall.
                    zoom_factor += .005f;
                    Function.Call("SET_SNIPER_ZOOM_FACTOR", zoom_factor);
                }
                Wait(10);
                // Falling 0.04 per tick from 1.0, time first drops below 0.15 at 0.12 on the 22nd
                // tick.
                if (time < .15f) 
                {
                    if (zoom_enable)
                    {
                        zoom_factor -= .00125f;
                    }
                    timefreze = true;
                }

                if (timefreze) 
                {
                    freze++;
                    // The count includes the tick on which the hold began.
                    if (freze >= 30)
                    {
                        goup = true;
                        if (goup)
                        {
                            // The 0.04 decrement above runs again each tick, so time rises by a
                            // net 0.04 per tick. From 0.12 it passes 1 after about 22 ticks.
                            time +=.08f;
                            if (zoom_enable)
                            {
                                zoom_factor -= .00875f;
                            }
                        }
                        // Rising 0.04 per tick from 0.20, time passes 0.4 at about 0.44, where HUD
                        // and radar return; the calls repeat on later ticks of the phase.
                        if (time > .4f && goup)
                        {
                            Function.Call("DISPLAY_HUD", 1);
                            Function.Call("DISPLAY_RADAR", 1);
                            if (enemyCam_enable)
                            {
                                enemyCam.Deactivate();
                            }
                        }
                        // Passing 1 ends the sequence: the scale is pinned back to exactly 1 and
                        // each flag and counter returns to its start value, so the key can start
                        // it again.
                        if (time > 1)
                        {
                            slowly = false;
                            time = 1;
                            Game.TimeScale = time;
                            gosound = true;
                            goup = false;
                            freze = 0;
                            timefreze = false;
                            if (zoom_enable)
                            {
                                zoom_factor = 1.1f;
                                Function.Call("SET_SNIPER_ZOOM_FACTOR", zoom_factor);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the file with one Read call into an array sized to the stream length, then closes
        /// the stream.
        /// </summary>
        byte[] loadFile(string path) 
        {
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, Convert.ToInt32(stream.Length));
            stream.Close();
            return data;
        }
    }
}
