/*
 * Holds every adjustable weather and look setting as one float per id of P, with its limits and
 * default kept in a parallel PDef table built once by the static constructor. All writes meant to
 * respect limits go through Set, which clamps, rounds non-float kinds and raises Changed only when
 * the stored value really moves. Serialize and Deserialize turn the non-global values into a
 * "Key=value;" record and back, and Deserialize first resets non-global values to their defaults.
 * Builtin returns partial records in that same format, so loading one means passing it to
 * Deserialize.
 */
using System;
using System.Globalization;
using System.Text;

namespace WeatherControl
{
    /// <summary>
    /// All adjustable settings, serialized to one "Key=value;" string.
    /// Setting a value is always clamped to its own range - nothing can enter an impossible state.
    /// </summary>
    public static class Params
    {
        /// <summary>
        /// One definition per P member, indexed by the member's int value and filled only by D
        /// inside the static constructor.
        /// </summary>
        public static readonly PDef[] Defs;
        /// <summary>
        /// Current values with the same indexing as Defs; Set is the path that applies the clamping
        /// and raises Changed.
        /// </summary>
        public static readonly float[] V;

        /// <summary>
        /// Raised by Set with the id whose stored value actually changed; a Set that leaves the
        /// value equal raises nothing.
        /// </summary>
        public static event Action<P> Changed;

        static Params()
        {
            BuiltinNames = new string[] { "Sunny Day", "Morning", "Evening", "Sunset", "Night", "Midnight", "Rain", "Storm", "Foggy", "Snow", "Winter", "Windy", "Apocalypse", "Dream" };

            // Both arrays are sized from the count of P names, and each id's int value is then
            // used directly as an index into them.
            int n = Enum.GetNames(typeof(P)).Length;
            Defs = new PDef[n];
            V = new float[n];
            // every id needs a definition below - fail here, loudly, if one is forgotten.
            D(P.Hour, "Hour (0-24)", 0, 24, 0.5f, 12.5f);
            // Bool kind: Set rounds the value to 0 or 1, and Bool(id) reads anything above 0.5 as
            // true.
            D(P.AutoTime, "Auto time flow", 0, 1, 1, 0, PK.Bool, false);
            D(P.DayLength, "Day length (min)", 1, 120, 1, 12);
            D(P.TimeIntensity, "Time intensity", 0.1f, 2, 0.1f, 1);

            D(P.SunIntensity, "Sun brightness", 0, 3, 0.1f, 1);
            D(P.AmbientBrightness, "Ambient brightness", 0, 3, 0.1f, 1);
            // The final true marks a global: ResetAll, Serialize and Deserialize's reset all skip
            // it, so it keeps its value when a preset or record is loaded.
            D(P.TransitionSpeed, "Transition speed", 0.1f, 5, 0.1f, 1, PK.Float, true);

            D(P.Clouds, "Cloud density", 0, 1, 0.05f, 0.3f);
            D(P.Rain, "Rain intensity", 0, 1, 0.05f, 0);
            D(P.Fog, "Fog density", 0, 1, 0.05f, 0);
            D(P.Wind, "Wind strength", 0, 1, 0.05f, 0.15f);
            D(P.Snow, "Snow intensity", 0, 1, 0.05f, 0);
            D(P.Thunder, "Thunderstorm", 0, 1, 0.1f, 0);
            D(P.WeatherIntensity, "Weather intensity", 0, 1.5f, 0.1f, 1);
            D(P.IndoorDetect, "Hide rain/snow indoors", 0, 1, 1, 1, PK.Bool, true);
            D(P.Sounds, "Weather sounds", 0, 1, 1, 1, PK.Bool, true);
            D(P.SoundVolume, "Sound volume", 0, 1, 0.1f, 0.6f, PK.Float, true);

            // Enum kind is rounded to whole numbers by Set, so Cloud style only ever holds 0
            // through 6.
            D(P.CloudStyle, "Cloud style", 0, 6, 1, 0, PK.Enum);
            D(P.CloudSize, "Cloud size", 0.5f, 2.5f, 0.1f, 1);
            D(P.CloudSpeed, "Cloud speed", 0, 4, 0.25f, 1);
            D(P.CloudOpacity, "Cloud opacity", 0.2f, 1, 0.05f, 1);
            D(P.CloudHigh, "High cloud layer", 0, 1, 0.1f, 0.5f);
            D(P.CloudSoft, "Edge softness", 0.4f, 2, 0.1f, 1);

            D(P.SkyStyle, "Sky", 0, 7, 1, 0, PK.Enum);
            D(P.SkyBrightness, "Sky brightness", 0.2f, 3, 0.1f, 1);
            D(P.SkyExposure, "Sky exposure", -3, 3, 0.25f, 0, PK.Float);
            D(P.SkyRotation, "Sky rotation", 0, 360, 15, 0);
            D(P.SkyIntensity, "Sky intensity", 0, 1, 0.1f, 1);

            D(P.CustomZR, "Zenith red", 0, 1, 0.05f, 0.1f);
            D(P.CustomZG, "Zenith green", 0, 1, 0.05f, 0.3f);
            D(P.CustomZB, "Zenith blue", 0, 1, 0.05f, 0.7f);
            D(P.CustomHR, "Horizon red", 0, 1, 0.05f, 0.6f);
            D(P.CustomHG, "Horizon green", 0, 1, 0.05f, 0.75f);
            D(P.CustomHB, "Horizon blue", 0, 1, 0.05f, 0.9f);

            D(P.SunManual, "Manual sun color", 0, 1, 1, 0, PK.Bool);
            D(P.SunR, "Sun red", 0, 1, 0.05f, 1);
            D(P.SunG, "Sun green", 0, 1, 0.05f, 0.9f);
            D(P.SunB, "Sun blue", 0, 1, 0.05f, 0.8f);
            D(P.AmbManual, "Manual ambient color", 0, 1, 1, 0, PK.Bool);
            D(P.AmbR, "Ambient red", 0, 1, 0.05f, 0.5f);
            D(P.AmbG, "Ambient green", 0, 1, 0.05f, 0.6f);
            D(P.AmbB, "Ambient blue", 0, 1, 0.05f, 0.8f);
            D(P.FogManual, "Manual fog color", 0, 1, 1, 0, PK.Bool);
            D(P.FogR, "Fog red", 0, 1, 0.05f, 0.6f);
            D(P.FogG, "Fog green", 0, 1, 0.05f, 0.65f);
            D(P.FogB, "Fog blue", 0, 1, 0.05f, 0.7f);

            D(P.Exposure, "Exposure", -4, 4, 0.25f, 0, PK.Float);
            D(P.Contrast, "Contrast", -50, 50, 5, 0);
            D(P.Saturation, "Saturation", -100, 100, 10, 0);
            D(P.BloomManual, "Manual bloom", 0, 1, 1, 0, PK.Bool);
            D(P.Bloom, "Bloom intensity", 0, 5, 0.25f, 1);

            for (int i = 0; i < n; i++)
            {
                // A P member without a D call leaves a null slot, and this throws during type
                // initialization rather than failing later on first access.
                if (Defs[i] == null) throw new Exception("WeatherControl param not defined: " + ((P)i));
                // Values start at their defaults without going through Set, so no Changed event
                // fires during construction.
                V[i] = Defs[i].Def;
            }
        }

        private static void D(P id, string label, float min, float max, float step, float def, PK kind = PK.Float, bool global = false)
        {
            // The key is the enum member name, which Serialize writes and Deserialize matches, so
            // renaming a P member leaves older records' values for it ignored.
            Defs[(int)id] = new PDef { Id = id, Key = id.ToString(), Label = label, Min = min, Max = max, Step = step, Def = def, Kind = kind, Global = global };
        }

        public static float Get(P id) { return V[(int)id]; }
        /// <summary>
        /// Threshold test instead of equality, so any value above 0.5 reads as true.
        /// </summary>
        public static bool Bool(P id) { return V[(int)id] > 0.5f; }

        /// <summary>Clamps + rounds to its own rules, fires Changed.</summary>
        public static void Set(P id, float v, bool fireEvent = true)
        {
            PDef d = Defs[(int)id];
            // NaN fails every comparison, so it is caught explicitly and mapped to Min; for Hour,
            // -5 becomes 0 and 30 becomes 24.
            if (v < d.Min || float.IsNaN(v)) v = d.Min;
            if (v > d.Max) v = d.Max;
            // Bool and Enum kinds are rounded after clamping; Math.Round rounds halves to even, so
            // 2.5 becomes 2 and 0.7 becomes 1.
            if (d.Kind != PK.Float) v = (float)Math.Round(v);
            // Equal values return here, before the store and before any event.
            if (V[(int)id] == v) return;
            V[(int)id] = v;
            if (fireEvent && Changed != null) Changed(id);
        }

        public static void ResetAll()
        {
            for (int i = 0; i < Defs.Length; i++)
                if (!Defs[i].Global) Set((P)i, Defs[i].Def, true);
        }

        /// <summary>"Key=value;Key=value;..." of everything that isn't a global.</summary>
        public static string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Defs.Length; i++)
            {
                if (Defs[i].Global) continue;
                // Invariant culture keeps '.' as the decimal separator, and "0.####" drops
                // trailing zeros, so 12.5 is written "Hour=12.5;" and 1 as "SunIntensity=1;".
                sb.Append(Defs[i].Key).Append('=').Append(V[i].ToString("0.####", CultureInfo.InvariantCulture)).Append(';');
            }
            return sb.ToString();
        }

        public static void Deserialize(string data)
        {
            // unknown keys are simply ignored, so old saves and new records can live together.
            for (int i = 0; i < Defs.Length; i++)
                if (!Defs[i].Global) Set((P)i, Defs[i].Def, true);
            // Null or empty data therefore leaves every non-global at its default.
            if (string.IsNullOrEmpty(data)) return;
            string[] parts = data.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                // Skips parts with no '=' or an empty key, including the empty piece after the
                // trailing ';'.
                if (eq <= 0) continue;
                string key = parts[i].Substring(0, eq);
                float val;
                P id;
                // A value that does not parse as an invariant-culture float drops only that one
                // pair.
                if (!float.TryParse(parts[i].Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out val)) continue;
                // IsDefined with a string needs an exact, case-sensitive member name, so a numeric
                // key like "3" or a key in different case is skipped before TryParse produces the
                // id.
                if (!Enum.IsDefined(typeof(P), key) || !Enum.TryParse(key, out id)) continue;
                // Parsed values still pass through Set's clamping; keys are not filtered by Global
                // here, so a record naming a global setting sets it too.
                Set(id, val, true);
            }
        }

        // ---------------------------------------------------------------- built-in presets
        // These are "Key=value;" records in the same format Deserialize reads.
        public static readonly string[] BuiltinNames;

        /// <summary>
        /// Names match BuiltinNames; each record lists only the keys it changes, and the rest come
        /// from the defaults that Deserialize restores first.
        /// </summary>
        public static string Builtin(string name)
        {
            switch (name)
            {
                case "Sunny Day": return "Hour=12.5;Clouds=0.35;Wind=0.15;CloudStyle=3";
                case "Morning": return "Hour=7;Clouds=0.3;Fog=0.15;Wind=0.1;CloudStyle=0";
                case "Evening": return "Hour=18.4;Clouds=0.4;Wind=0.1;CloudStyle=4";
                case "Sunset": return "Hour=18.9;Clouds=0.5;SunIntensity=1.1;CloudStyle=4";
                case "Night": return "Hour=23;Clouds=0.25;CloudStyle=0";
                case "Midnight": return "Hour=0.5;Clouds=0.15;TimeIntensity=0.7;CloudStyle=4";
                case "Rain": return "Hour=14;Clouds=0.85;Rain=0.55;Wind=0.3;CloudStyle=5";
                case "Storm": return "Hour=17;SkyStyle=6;Clouds=1;Rain=0.9;Wind=0.7;Thunder=0.8;Fog=0.1;CloudStyle=6;CloudSpeed=1.5";
                case "Foggy": return "Hour=8;Clouds=0.5;Fog=0.65;Wind=0.05;CloudStyle=5";
                case "Snow": return "Hour=13;Clouds=0.75;Snow=0.7;Wind=0.25;Fog=0.15;CloudStyle=5";
                case "Winter": return "Hour=12;Clouds=0.6;Snow=0.5;Fog=0.2;Wind=0.2;Saturation=-25;SunIntensity=0.9;CloudStyle=0";
                case "Windy": return "Hour=15;Clouds=0.55;Wind=0.9;CloudStyle=2;CloudSpeed=2";
                case "Apocalypse": return "Hour=17.5;SkyStyle=7;CustomZR=0.25;CustomZG=0.03;CustomZB=0.02;CustomHR=0.7;CustomHG=0.12;CustomHB=0.05;Clouds=0.6;CloudStyle=6;Fog=0.75;FogManual=1;FogR=0.35;FogG=0.06;FogB=0.04;SunManual=1;SunR=1;SunG=0.3;SunB=0.15;Wind=0.4;TimeIntensity=0.75;Contrast=10;Saturation=10";
                case "Dream": return "Hour=16.5;SkyStyle=7;CustomZR=0.65;CustomZG=0.55;CustomZB=0.9;CustomHR=1;CustomHG=0.8;CustomHB=0.9;Clouds=0.7;CloudStyle=3;CloudSize=1.3;Fog=0.25;FogManual=1;FogR=0.9;FogG=0.75;FogB=0.95;BloomManual=1;Bloom=2;Contrast=-15;Saturation=20;Wind=0.1";
            }
            // An unknown name yields an empty record, which Deserialize treats as a plain reset to
            // defaults.
            return "";
        }
    }
}
