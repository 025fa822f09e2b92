using DiskCardGame;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The plug-in, loaded once through the example's host: its patches and registries are process-wide.</summary>
internal static class Game
{
    internal static readonly Host Host;
    internal static readonly string LoadLog;

    static Game()
    {
        Host host = null;
        LoadLog = Capture(() => host = new Host());
        Host = host;
    }

    /// <summary>Plays the commands as the example does, and returns what they printed; no coroutine may fail.</summary>
    internal static string Do(params string[] commands)
    {
        string output = Capture(() =>
        {
            foreach (string command in commands) Host.Do(command);
        });
        Assert.DoesNotContain("coroutine failed", output);
        return output;
    }

    private static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    internal static CardInfo DeckCard(string name) => RunState.DeckList.Find(c => c.name == name);
    internal static PlayableCard At(string slot) => Example.Host.Slot(slot).Card;

    /// <summary>Gives a deck card more sigils, as the plug-in's nodes do.</summary>
    internal static CardInfo WithSigils(string name, params Ability[] abilities)
    {
        CardInfo card = DeckCard(name);
        RunState.Run.playerDeck.ModifyCard(card, new CardModificationInfo { abilities = abilities.ToList() });
        return card;
    }
}
