// Console host for WeatherControl: loads the mod, plays a level and lets a user drive its BoneMenu
// by typed commands, one a line, until "quit" or the end of input.
using System;
using System.Globalization;

Host.Load();
Host.LoadLevel();
Console.WriteLine("Commands: menu [PATH] | press PATH | set PATH=VALUE | wait SECONDS | roof on|off | level | show | quit");
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    Console.WriteLine("> " + line);
    int sp = line.IndexOf(' ');
    string verb = sp < 0 ? line : line[..sp], arg = sp < 0 ? "" : line[(sp + 1)..].Trim();
    if (verb == "quit") break;
    try
    {
        switch (verb)
        {
            case "menu": Console.WriteLine(Host.Menu(arg)); break;
            case "press": Host.Press(arg); break;
            case "set":
                int eq = arg.IndexOf('=');
                if (eq < 0) throw new ArgumentException("use set PATH=VALUE");
                Host.Set(arg[..eq], arg[(eq + 1)..]);
                break;
            case "wait": Host.Wait(float.Parse(arg, CultureInfo.InvariantCulture)); break;
            case "roof": Host.Roof(arg == "on" || (arg == "off" ? false : throw new ArgumentException("use roof on|off"))); break;
            case "level": Host.UnloadLevel(); Host.LoadLevel(); break;
            case "show": Console.WriteLine(Host.Show()); break;
            default: Console.WriteLine("error: unknown command '" + verb + "'"); break;
        }
    }
    catch (Exception e) when (e is ArgumentException || e is FormatException) { Console.WriteLine("error: " + e.Message); }
}
