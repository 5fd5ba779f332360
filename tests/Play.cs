using System;
using System.Collections.Generic;
using System.IO;
using KspStandIn;
using Xunit;

// The stand-in host keeps static state (saves, flight lists, the add-ons' own statics), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A game installed into a new temporary folder and started from a save, played with the example's commands.</summary>
public sealed class Play : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "nova-test-" + Guid.NewGuid().ToString("N"));
    public readonly List<string> Lines = new List<string>();
    public readonly string Save;

    public Play(string save = "demo", Action<string> beforeStart = null)
    {
        Save = save;
        Program.Install(Root);
        beforeStart?.Invoke(Root);
        Output.Sink = Lines.Add;
        Host.StartGame(Root, save);
    }

    /// <summary>Runs the commands and returns the lines they printed.</summary>
    public List<string> Run(params string[] commands)
    {
        int from = Lines.Count;
        foreach (string c in commands) Program.Run(c);
        return Lines.GetRange(from, Lines.Count - from);
    }

    /// <summary>Writes files into the demo save folder before the game starts: name, text, name, text, ...</summary>
    public static Action<string> Files(params string[] nameThenText)
    {
        return root =>
        {
            for (int i = 0; i < nameThenText.Length; i += 2)
                File.WriteAllText(Path.Combine(root, "saves", "demo", nameThenText[i]), nameThenText[i + 1]);
        };
    }

    public string SaveFile(string name) { return Path.Combine(Root, "saves", Save, name); }

    public void Dispose()
    {
        Output.Sink = Console.WriteLine;
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
