// The host's part, played from the console: installs the add-ons into a game folder, starts a game from a save
// on the stand-in host (stubs/), and passes a player's typed commands on. See README.md for the commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using KspStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "nova-game-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string save = args.Length > 1 ? args[1] : "demo";
        Install(root);
        Output.Line("[host] game folder " + Path.GetFullPath(root));
        Host.StartGame(root, save);
        string line;
        while ((line = Console.ReadLine()) != null) Run(line);
        return 0;
    }

    /// <summary>The repository folder: the first parent of the program that holds Program.slnx.</summary>
    private static string RepoRoot()
    {
        string d = AppContext.BaseDirectory;
        while (d != null && !File.Exists(Path.Combine(d, "Program.slnx"))) d = Path.GetDirectoryName(d);
        return d;
    }

    /// <summary>The add-ons: each one's folder, project and assembly name.</summary>
    private static readonly string[] AddOns = { "NovaHazmatSuits", "NovaInterstellarConverter", "NOVA_Interstellar" };

    /// <summary>
    /// Copies example/GameData, each add-on's GameData and example/saves into the game folder, keeping files that
    /// are already there, and puts the add-on assemblies in GameData/NOVA_Interstellar/Plugins as the game expects.
    /// </summary>
    public static void Install(string root)
    {
        string repo = RepoRoot();
        Copy(Path.Combine(repo, "example", "GameData"), Path.Combine(root, "GameData"));
        foreach (string addOn in AddOns)
            Copy(Path.Combine(repo, addOn, "GameData"), Path.Combine(root, "GameData"));
        Copy(Path.Combine(repo, "example", "saves"), Path.Combine(root, "saves"));
        string plugins = Path.Combine(root, "GameData", "NOVA_Interstellar", "Plugins");
        Directory.CreateDirectory(plugins);
        foreach (string addOn in AddOns)
            File.Copy(Path.Combine(AppContext.BaseDirectory, addOn + ".dll"), Path.Combine(plugins, addOn + ".dll"), true);
    }

    private static void Copy(string from, string to)
    {
        if (!Directory.Exists(from)) return;
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (!File.Exists(target)) File.Copy(file, target);
        }
    }

    /// <summary>Carries out one command line.</summary>
    public static void Run(string line)
    {
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        line = line.Trim();
        if (line.Length == 0) return;
        int space = line.IndexOf(' ');
        string cmd = space < 0 ? line : line.Substring(0, space);
        string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
        switch (cmd)
        {
            case "scene": Host.LoadScene(Enum.Parse<GameScenes>(arg)); break;
            case "wait": Host.Wait(double.Parse(arg, CultureInfo.InvariantCulture)); break;
            case "show": foreach (string s in Host.Show()) Output.Line(s); break;
            case "click": Host.Click(arg); break;
            case "type":
                // Splits at the last " = "; a line that ends in " =" types an empty text.
                int eq = arg.EndsWith(" =", StringComparison.Ordinal) ? arg.Length - 2 : arg.LastIndexOf(" = ", StringComparison.Ordinal);
                if (eq < 0) eq = arg.Length;
                Host.Type(arg.Substring(0, eq), arg.Substring(Math.Min(arg.Length, eq + 3)));
                break;
            case "key": Host.Key(arg); break;
            case "toolbar": Host.Toolbar(); break;
            case "menu":
                if (arg.Length > 0) Host.MenuClick(arg);
                else foreach (string s in Host.Menu()) Output.Line(s);
                break;
            case "eva": Host.Eva(arg); break;
            case "board": Host.Board(arg); break;
            case "switch": Host.Switch(arg); break;
            case "move":
                string[] w = arg.Split(' ');
                float[] xyz = w.Skip(w.Length - 3).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                Host.Move(string.Join(" ", w.Take(w.Length - 3)), xyz[0], xyz[1], xyz[2]);
                break;
            case "look": foreach (string s in Host.Look(arg)) Output.Line(s); break;
            case "status": foreach (string s in Host.Status()) Output.Line(s); break;
            case "save": Host.Save(); break;
            case "load": Host.LoadSave(arg.Length > 0 ? arg : HighLogic.SaveFolder); break;
            default: Output.Line("[host] unknown command: " + cmd); break;
        }
    }
}
