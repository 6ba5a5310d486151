// The host's part: with the repository root as the game folder, it constructs SniperBT, presses the
// key, fires one shot and ticks until slow motion has ended, printing what the game would show.
// Arguments: weapon, target distance, target height, key (defaults: SniperRifle_M40A1 60 0 X).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Pads the arguments with the defaults past those given: Skip(args.Length) drops one
            // default per argument, so "Pistol 30" becomes Pistol 30 0 X, and five or more
            // arguments are kept as they are.
            args = args.Concat(new[] { "SniperRifle_M40A1", "60", "0", "X" }.Skip(args.Length)).ToArray();
            SniperBT.SniperBT script = new SniperBT.SniperBT();
            script.Player.Character.Weapons.CurrentType = (Weapon)Enum.Parse(typeof(Weapon), args[0]);
            // The player's ped sits at the origin, so the target stands the given distance
            // straight ahead along +Y, at the given height.
            script.Player.TargetedPed = new Ped { Position = new Vector3(0, float.Parse(args[1]), float.Parse(args[2])) };
            List<Vector3> flight = new List<Vector3>();
            // Runs on each wait of the script and records the active camera only while Attack is
            // held, so flight traces the camera through the shot tick.
            script.Waiting = () =>
            {
                if (Game.isGameKeyPressed(GameKey.Attack) && Camera.Active != null)
                {
                    flight.Add(Camera.Active.Position);
                }
            };
            script.PressKey((Keys)Enum.Parse(typeof(Keys), args[3], true));
            // At most 150 ticks; the first six always run so the shot on tick 5 is handled, then
            // the loop stops as soon as the time scale is back to 1.
            for (int tick = 1; tick <= 150 && (tick < 7 || Game.TimeScale != 1); tick++)
            {
                if (tick == 5)
                {
                    Game.PressedKeys.Add(GameKey.Attack);
                }
                script.RaiseTick();
                Camera camera = Camera.Active;
                Console.WriteLine("tick {0,3}{1}  time scale {2,5:0.00}  zoom {3:0.000}  hud {4}  radar {5}  {6}",
                    tick, tick == 5 ? " shot" : "     ", Game.TimeScale, Last("SET_SNIPER_ZOOM_FACTOR", "-"),
                    Last("DISPLAY_HUD", 1), Last("DISPLAY_RADAR", 1),
                    camera == null ? "game camera" : "camera FOV " + camera.FOV + " at " + camera.Position);
                // Keys last a single tick, so Attack counts as one press.
                Game.PressedKeys.Clear();
            }
            Console.WriteLine(flight.Count == 0 ? "no bullet camera" : "bullet camera flew from " + flight[0] + " to " + flight.Last());
        }

        private static object Last(string native, object otherwise)
        {
            // With no match, LastOrDefault gives a default pair whose Key is null, so the fallback
            // is returned; otherwise the newest call's first argument is.
            KeyValuePair<string, object[]> call = Function.Calls.LastOrDefault(c => c.Key == native);
            return call.Key == null ? otherwise : call.Value[0];
        }
    }
}
