// Stand-in for the game's script host: the members that src/SniperBT.cs calls, and the host's part
// (RaiseTick, PressKey, Waiting) for a driver. Engine parts keep what they are given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace GTA
{
    public delegate void KeyPressDelegate();

    public enum GameKey
    {
        Attack
    }

    public enum Weapon
    {
        Unarmed,
        Pistol,
        SniperRifle_Basic,
        SniperRifle_M40A1,
        Episodic_15
    }

    public abstract class Script
    {
        private readonly Dictionary<Keys, KeyPressDelegate> boundKeys = new Dictionary<Keys, KeyPressDelegate>();
        public Player Player = new Player();
        // What the host does while the script waits, such as drawing a frame.
        public Action Waiting;

        protected Script()
        {
            Settings = new ScriptSettings(Path.Combine("scripts", GetType().Name + ".ini"));
        }

        public event EventHandler Tick;

        public ScriptSettings Settings { get; }

        public void BindKey(Keys key, KeyPressDelegate method)
        {
            boundKeys[key] = method;
        }

        /// <summary>
        /// The wait time is ignored here: where ScriptHookDotNet pauses the script for ms
        /// milliseconds, this runs Waiting once and returns at once.
        /// </summary>
        public void Wait(int ms)
        {
            Waiting?.Invoke();
        }

        public void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void PressKey(Keys key)
        {
            KeyPressDelegate method;
            if (boundKeys.TryGetValue(key, out method))
            {
                method();
            }
        }
    }

    // Reads NAME=value lines under [SECTION] headers; a missing or unreadable value gives the default.
    public class ScriptSettings
    {
        private readonly string[] lines;

        public ScriptSettings(string path)
        {
            lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        public bool GetValueBool(string name, string section, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetValue(name, section), out value) ? value : defaultValue;
        }

        public Keys GetValueKey(string name, string section, Keys defaultValue)
        {
            Keys value;
            return Enum.TryParse(GetValue(name, section), true, out value) ? value : defaultValue;
        }

        private string GetValue(string name, string section)
        {
            string current = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (current == section && equals > 0 && line.Substring(0, equals).Trim() == name)
                {
                    return line.Substring(equals + 1).Trim();
                }
            }
            return null;
        }
    }

    public class Player
    {
        public Ped Character = new Ped();
        public Ped TargetedPed;

        public Ped GetTargetedPed()
        {
            return TargetedPed;
        }
    }

    // Peds face +Y, so an offset is added to the position as it is.
    public class Ped
    {
        public Vector3 Position;
        public WeaponCollection Weapons = new WeaponCollection();
        public bool isAliveAndWell = true;
        public bool isRagdoll;
        public bool InVehicle;

        public bool isInVehicle()
        {
            return InVehicle;
        }

        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            return new Vector3(Position.X + offset.X, Position.Y + offset.Y, Position.Z + offset.Z);
        }
    }

    public class WeaponCollection
    {
        public Weapon CurrentType;
    }

    public class Camera
    {
        // The camera that the game shows, or null for the game's own.
        public static Camera Active;
        public float FOV;
        public Vector3 Position;
        public Ped Target;

        public void LookAt(Ped ped)
        {
            Target = ped;
        }

        public void Activate()
        {
            Active = this;
        }

        public void Deactivate()
        {
            if (Active == this)
            {
                Active = null;
            }
        }
    }

    public struct Vector3
    {
        public readonly float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float DistanceTo(Vector3 other)
        {
            float x = X - other.X, y = Y - other.Y, z = Z - other.Z;
            return (float)Math.Sqrt(x * x + y * y + z * z);
        }

        public override string ToString()
        {
            return string.Format("({0:0.##}, {1:0.##}, {2:0.##})", X, Y, Z);
        }
    }

    public static class Game
    {
        public static readonly HashSet<GameKey> PressedKeys = new HashSet<GameKey>();
        public static float TimeScale = 1;

        public static bool isGameKeyPressed(GameKey key)
        {
            return PressedKeys.Contains(key);
        }
    }
}

namespace GTA.Native
{
    public static class Function
    {
        // Each native called, with its arguments, in order.
        public static readonly List<KeyValuePair<string, object[]>> Calls = new List<KeyValuePair<string, object[]>>();

        /// <summary>
        /// A native is only recorded here, not run, so nothing changes in a game; the tests and the
        /// example read Calls to see what the script asked for.
        /// </summary>
        public static void Call(string name, params object[] args)
        {
            Calls.Add(new KeyValuePair<string, object[]>(name, args));
        }
    }
}
