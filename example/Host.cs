// The host's part in place of the game: loads the plug-in as BepInEx does, sets up the table, and
// plays one command at a time, stepping frames after each until no coroutine is left or 5
// simulated seconds pass.
using System.Reflection;
using BepInEx;
using DiskCardGame;
using HarmonyLib;
using InscryptionAPI.Card;
using InscryptionAPI.Items;
using InscryptionAPI.Nodes;
using InscryptionAPI.Pelts;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

public class Host
{
    /// <summary>
    /// The most simulated time one command gets; Do passes it to FrameLoop.RunFor after every
    /// command except quit.
    /// </summary>
    private const float STEP_SECONDS = 5f;
    /// <summary>
    /// The constructor gives each type its own game object, so the Singleton instances the commands
    /// read exist before any plug-in is added. Part1CardDrawPiles is the only draw-pile type here,
    /// so Singleton&lt;CardDrawPiles&gt;.Instance is that object and StartGame fills its side deck
    /// from SideDeckData.
    /// </summary>
    private static readonly Type[] TABLE =
    {
        typeof(BoardManager), typeof(Part1CardDrawPiles), typeof(CardSpawner), typeof(TurnManager),
        typeof(ViewManager), typeof(TextDisplayer), typeof(TableRuleBook), typeof(InteractionCursor)
    };

    /// <summary>
    /// Each plug-in's object together with its attribute; Unload destroys the object and uses the
    /// GUID to count the Harmony patches still owned by that plug-in.
    /// </summary>
    private readonly List<(GameObject obj, BepInPlugin info)> plugins = new();
    /// <summary>
    /// One card template shared by every node sequencer that EnterNode makes; the constructor gives
    /// it a SelectableCard and a disabled Collider.
    /// </summary>
    private readonly GameObject selectableCardPrefab = new("SelectableCard");
    /// <summary>
    /// Nodes entered in this run, in order; OfferedNodes tests node conditions against its count
    /// and contents, and NewRun empties it.
    /// </summary>
    private readonly List<NodeData> visited = new();
    /// <summary>
    /// Deck pelts still waiting to be traded; the front one is the pelt the current tradeOffer is
    /// for, and Pick dequeues it.
    /// </summary>
    private readonly Queue<CardInfo> peltsToTrade = new();
    /// <summary>
    /// Non-null only while a trade is open, which makes Pick trade instead of clicking a node's
    /// card.
    /// </summary>
    private List<CardInfo> tradeOffer;
    /// <summary>
    /// The offer printed last, kept as a copy so ShowOffer prints a node's cards once and not again
    /// after every command.
    /// </summary>
    private List<SelectableCard> shownOffer = new();

    public CustomCardChoiceNodeSequencer Sequencer { get; private set; }
    /// <summary>
    /// Builds a new list on each read, so callers cannot change the host's own list.
    /// </summary>
    public IReadOnlyList<GameObject> Plugins => plugins.Select(p => p.obj).ToList();
    /// <summary>
    /// Set only by Unload; once it is true, every later Do skips the frame loop.
    /// </summary>
    public bool Quit { get; private set; }

    public Host()
    {
        // The table comes first, so every singleton already exists when the plug-ins' components
        // are added below.
        foreach (Type type in TABLE) new GameObject(type.Name).AddComponent(type);
        selectableCardPrefab.AddComponent<SelectableCard>();
        selectableCardPrefab.AddComponent<Collider>().enabled = false;
        // As BepInEx does: each BaseUnityPlugin marked [BepInPlugin] in the plug-in's assembly goes on a game object.
        foreach (Type type in Assembly.Load("BloodHornGodMod").GetTypes())
        {
            var info = type.GetCustomAttribute<BepInPlugin>();
            // A type without the attribute, or one that is not a BaseUnityPlugin, is skipped.
            if (info == null || !type.IsSubclassOf(typeof(BaseUnityPlugin))) continue;
            var obj = new GameObject(info.Name);
            plugins.Add((obj, info));
            obj.AddComponent(type);
        }
    }

    public void Do(string line)
    {
        // Echoes each command ahead of its output.
        Console.WriteLine("> " + line);
        // Runs of spaces count as one: "play  Wolf   2" gives play, Wolf and 2.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank line returns here, before any frames are stepped.
        if (words.Length == 0) return;
        // Only bad input is reported and skipped: "pick" with no number gives
        // IndexOutOfRangeException, "seed x" a FormatException, and an unknown card an
        // ArgumentException. Any other exception, such as Dequeue on an empty queue, leaves Do
        // unhandled.
        try
        {
            Run(words[0], words.Skip(1).ToArray());
        }
        catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException)
        {
            Console.WriteLine($"can't do '{line}': {ex.Message}");
        }
        // After quit the plug-ins' objects are gone, so no frame is stepped.
        if (Quit) return;
        // Coroutines the command started only advance here; after a failed command the frames
        // still run for routines started earlier.
        FrameLoop.RunFor(STEP_SECONDS);
        // Printed after the frames, once the node sequence has had time to lay out its cards.
        ShowOffer();
    }

    /// <summary>
    /// Words beyond the ones a command reads are ignored; a missing one throws
    /// IndexOutOfRangeException, which Do reports.
    /// </summary>
    private void Run(string command, string[] args)
    {
        switch (command)
        {
            // Seeds UnityEngine.Random; a later run with the same seed and the same commands draws
            // the same numbers.
            case "seed": UnityEngine.Random.InitState(int.Parse(args[0])); break;
            case "run": NewRun(args); break;
            case "teeth": RunState.Run.currency = int.Parse(args[0]); break;
            case "deck": Print("deck", RunState.DeckList); break;
            // Lists the names OfferedNodes returns, or a placeholder when none is offered.
            case "map": Console.WriteLine("map: " + string.Join(", ", OfferedNodes().Select(n => n.name).DefaultIfEmpty("(no custom node)"))); break;
            case "node": EnterNode(args[0]); break;
            case "pick": Pick(int.Parse(args[0])); break;
            case "buy": Buy(args[0]); break;
            case "trade": Trade(); break;
            case "battle": StartBattle(); break;
            // "play Wolf 2" plays the player's Wolf into slot p2.
            case "play": Play(args[0], Slot("p" + args[1])); break;
            // Puts a fresh copy of the named card in opponent slot N; unlike play, it takes
            // nothing from the piles.
            case "enemy": Start(Singleton<BoardManager>.Instance.CreateCardInSlot(CardLoader.GetCardByName(args[0]), Slot("o" + args[1]))); break;
            // "hit p1 2" deals 2 damage with no attacker; TakeDamage calls Die once Health drops
            // to 0 or below.
            case "hit": Start(CardAt(args[0]).TakeDamage(int.Parse(args[1]), null)); break;
            case "kill": Start(CardAt(args[0]).Die(false)); break;
            // Accepts "1" or "p1": TrimStart drops any leading p before one is added back, so only
            // player slots can be sacrificed.
            case "sacrifice": Start(CardAt("p" + args[0].TrimStart('p')).Die(true)); break;
            case "board": PrintBoard(); break;
            case "hand": Print("hand", Singleton<CardSpawner>.Instance.Hand); break;
            case "items": Console.WriteLine("items: " + string.Join(", ", RunState.Run.consumables.Select((n, i) => $"{i}: {n}").DefaultIfEmpty("(none)"))); break;
            case "give": Give(args[0]); break;
            case "use": Use(int.Parse(args[0])); break;
            // Maps the slot's world x and z to screen x and y: p2 sits at (3, 0, -1.5), so the
            // click lands at (3, -1.5).
            case "click": Vector3 at = Slot(args[0]).transform.position; Input.Click(0, new Vector3(at.x, at.z, 0f)); break;
            // Uses the right button at the mouse's current position.
            case "rightclick": Input.Click(1, Input.mousePosition); break;
            case "quit": Unload(); break;
            // Do still steps frames after an unknown command.
            default: Console.WriteLine("unknown command: " + command); break;
        }
    }

    /// <summary>
    /// Every command's routine runs on the BoardManager singleton, so no command needs an object of
    /// its own.
    /// </summary>
    private static void Start(System.Collections.IEnumerator routine) => Singleton<BoardManager>.Instance.StartCoroutine(routine);

    private void NewRun(string[] cards)
    {
        // Resets the host's run state as well, so nothing from the last run's nodes, trades or
        // offers carries over.
        RunState.Initialize();
        visited.Clear();
        peltsToTrade.Clear();
        tradeOffer = null;
        Sequencer = null;
        // An unknown card name is reported and skipped, so the rest of the deck is still built.
        foreach (string name in cards)
        {
            // GetCardByName gives a copy, so two of the same card are separate deck entries.
            try { RunState.Run.playerDeck.AddCard(CardLoader.GetCardByName(name)); }
            catch (ArgumentException) { Console.WriteLine("unknown card: " + name); }
        }
    }

    /// <summary>
    /// A node is offered only when every prerequisite and condition is satisfied for the visits so
    /// far. All on an empty list is true, so a node with neither is always offered.
    /// </summary>
    public List<NewNodeManager.Node> OfferedNodes() => NewNodeManager.NewNodes
        .Where(n => n.prerequisites.Concat(n.conditions).All(c => c.Satisfied(visited.Count, visited))).ToList();

    private void EnterNode(string name)
    {
        // Matches the exact, case-sensitive name; the first match wins.
        NewNodeManager.Node node = OfferedNodes().Find(n => n.name == name);
        if (node == null)
        {
            Console.WriteLine(name + " is not on the map");
            return;
        }
        var data = new CustomSpecialNodeData { name = node.name };
        // Added before the sequence starts, so the node already counts as visited while its own
        // sequence runs.
        visited.Add(data);
        // If the node's sequencer type is not a CustomCardChoiceNodeSequencer, this cast throws
        // InvalidCastException, which Do does not catch.
        Sequencer = (CustomCardChoiceNodeSequencer)new GameObject(node.name).AddComponent(node.sequencerType);
        // Set before the sequence starts, so the sequencer has its card template from the first
        // frame.
        Sequencer.selectableCardPrefab = selectableCardPrefab;
        Sequencer.StartCoroutine(Sequencer.DoCustomSequence(data));
    }

    private void ShowOffer()
    {
        // With no sequencer the offer is empty and nothing prints.
        List<SelectableCard> offer = Sequencer?.selectableCards ?? new List<SelectableCard>();
        // SequenceEqual compares SelectableCard objects, so a new set of objects prints again even
        // if they hold the same cards. An empty list never replaces the one shown last.
        if (offer.Count == 0 || offer.SequenceEqual(shownOffer)) return;
        // Stored as a copy, since the sequencer's own list can change later.
        shownOffer = offer.ToList();
        Print("on offer", offer.Select(c => c.Info));
    }

    private void Pick(int index)
    {
        // An open trade takes precedence over a node's offer.
        if (tradeOffer != null)
        {
            // An index past the offer throws ArgumentOutOfRangeException, which is an
            // ArgumentException, so Do reports it and nothing is traded.
            CardInfo choice = tradeOffer[index];
            // This is the pelt NextTrade peeked at, so each choice is paid for with the pelt it
            // was offered for.
            CardInfo pelt = peltsToTrade.Dequeue();
            RunState.Run.playerDeck.RemoveCard(pelt);
            RunState.Run.playerDeck.AddCard(choice);
            Console.WriteLine($"traded {pelt.DisplayedNameLocalized} for {choice.DisplayedNameLocalized}");
            // Opens the next pelt's offer, or closes trading when no pelt is left.
            NextTrade();
        }
        else if (Sequencer != null && Sequencer.selectableCards.Count > 0) Sequencer.selectableCards[index].Click();
        else Console.WriteLine("nothing is on offer");
    }

    /// <summary>
    /// Matches on the card name, so any deck copy of a pelt card finds its data; gives null for a
    /// card that no pelt data names.
    /// </summary>
    private static PeltManager.PeltData PeltOf(string name) => PeltManager.AllNewPelts.Find(p => p.peltCard.name == name);

    private static void Buy(string name)
    {
        // An unknown pelt throws for Do to report; too few teeth only prints a message and leaves
        // the run unchanged.
        PeltManager.PeltData pelt = PeltOf(name) ?? throw new ArgumentException("the trapper sells no " + name);
        if (RunState.Run.currency < pelt.buyPrice)
        {
            Console.WriteLine($"{name} costs {pelt.buyPrice} teeth; you have {RunState.Run.currency}");
            return;
        }
        // With 5 teeth and a price of 2, 3 teeth are left.
        RunState.Run.currency -= pelt.buyPrice;
        RunState.Run.playerDeck.AddCard(pelt.peltCard);
        Console.WriteLine($"bought {pelt.peltCard.DisplayedNameLocalized} for {pelt.buyPrice} teeth; {RunState.Run.currency} left");
    }

    private void Trade()
    {
        // Rebuilt from the deck on each trade command, in deck order; two pelts give two offers,
        // one after the other.
        peltsToTrade.Clear();
        foreach (CardInfo card in RunState.DeckList.Where(c => PeltOf(c.name) != null)) peltsToTrade.Enqueue(card);
        // NextTrade still runs so that any open offer is cleared.
        if (peltsToTrade.Count == 0) Console.WriteLine("no pelt to trade");
        NextTrade();
    }

    /// <summary>The trader takes the next pelt and offers as many cards as its data says, by its tier name.</summary>
    private void NextTrade()
    {
        // Cleared first, so an empty queue ends trade mode.
        tradeOffer = null;
        if (peltsToTrade.Count == 0) return;
        // Peek, not Dequeue: the pelt stays queued until Pick pays with it.
        PeltManager.PeltData pelt = PeltOf(peltsToTrade.Peek().name);
        // cardChoices is called anew for each pelt; Take keeps at most choicesOffered cards, and
        // fewer if it returns fewer.
        tradeOffer = pelt.cardChoices().Take(pelt.choicesOffered).ToList();
        Print($"the trader offers for {pelt.tierName}", tradeOffer);
    }

    private static void StartBattle()
    {
        // EncounterData carries nothing here; StartGame takes the draw pile from
        // RunState.DeckList.
        Start(Singleton<TurnManager>.Instance.StartGame(new EncounterData()));
        Console.WriteLine($"battle begins; side deck: {Singleton<CardDrawPiles>.Instance.SideDeck.Count} cards");
    }

    /// <summary>Plays a deck card from the draw pile or the hand.</summary>
    private static void Play(string name, CardSlot slot)
    {
        // Both lists belong to the singletons, so removing a card from them changes the battle's
        // own piles.
        List<CardInfo> pile = Singleton<CardDrawPiles>.Instance.Deck, hand = Singleton<CardSpawner>.Instance.Hand;
        // The draw pile is searched before the hand, and the first card of that name is taken.
        CardInfo card = pile.Concat(hand).FirstOrDefault(c => c.name == name) ?? throw new ArgumentException("no " + name + " to play");
        if (slot.Card != null) throw new ArgumentException("the slot is taken");
        // The card is in only one of the two lists; Remove on the other does nothing.
        pile.Remove(card);
        hand.Remove(card);
        Start(Singleton<BoardManager>.Instance.CreateCardInSlot(card, slot));
    }

    /// <summary>pN is the player's slot N, oN the opponent's.</summary>
    public static CardSlot Slot(string name)
    {
        BoardManager board = Singleton<BoardManager>.Instance;
        // Any first letter other than p or o throws; an empty name throws IndexOutOfRangeException
        // at name[0].
        List<CardSlot> side = name[0] == 'p' ? board.PlayerSlotsCopy : name[0] == 'o' ? board.OpponentSlotsCopy
            : throw new ArgumentException("a slot is pN or oN");
        // "p4" is past the four slots and throws ArgumentOutOfRangeException; "p" alone leaves an
        // empty number and throws a FormatException.
        return side[int.Parse(name.Substring(1))];
    }

    /// <summary>
    /// An empty slot throws, so Do reports hit, kill or sacrifice aimed at it.
    /// </summary>
    private static PlayableCard CardAt(string slot) => Slot(slot).Card ?? throw new ArgumentException("no card in " + slot);

    private static void PrintBoard()
    {
        // Prints the opponent's row first, then the player's, each slot from 0 to 3.
        foreach (string side in new[] { "o", "p" })
            for (int i = 0; i < 4; i++)
            {
                PlayableCard card = Slot(side + i).Card;
                // Attack and Health come from the PlayableCard, so damage shows; each sigil is
                // listed once, and only while the card still has it.
                Console.WriteLine($"{side}{i}: " + (card == null ? "-" : $"{card.Info.name} {card.Info.DisplayedNameLocalized} "
                    + $"{card.Attack}/{card.Health} [{Sigils(card.Info.Abilities.Distinct().Where(card.HasAbility))}]"));
            }
    }

    private static void Give(string name)
    {
        // Only names registered with ConsumableItemManager can be given; the run stores the name
        // itself.
        if (!ConsumableItemManager.AllNewItems.Exists(d => d.name == name)) throw new ArgumentException("no item named " + name);
        RunState.Run.consumables.Add(name);
    }

    private static void Use(int index)
    {
        // An index past the list throws ArgumentOutOfRangeException, which Do reports.
        string name = RunState.Run.consumables[index];
        ConsumableItemData data = ConsumableItemManager.AllNewItems.Find(d => d.name == name);
        // Removed before activation, so the item is spent once its sequence starts.
        RunState.Run.consumables.RemoveAt(index);
        // Each use gets a new object; the item type must derive from ConsumableItem, or the cast
        // throws.
        var item = (ConsumableItem)new GameObject(name).AddComponent(data.itemType);
        item.StartCoroutine(item.ActivateSequence());
    }

    private void Unload()
    {
        foreach (var (obj, info) in plugins)
        {
            Object.Destroy(obj);
            // Counts methods whose Harmony patch info still lists this plug-in's GUID as an owner;
            // 0 means all its patches are gone.
            int left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(info.GUID));
            Console.WriteLine($"unloaded {info.Name}; patches left under {info.GUID}: {left}");
        }
        Quit = true;
    }

    private static void Print(string title, IEnumerable<CardInfo> cards)
    {
        Console.WriteLine(title + ":");
        // Numbers start at 0, matching the indices that pick takes.
        int i = 0;
        foreach (CardInfo c in cards)
        {
            // Special abilities registered through SpecialTriggeredAbilityManager print under
            // their registered name; any other prints its enum name or number.
            string special = string.Concat(c.SpecialAbilities.Select(s =>
                " +" + (SpecialTriggeredAbilityManager.All.Find(r => r.Id == s)?.Name ?? s.ToString())));
            Console.WriteLine($"  {i++}: {c.name} {c.DisplayedNameLocalized} {c.Attack}/{c.Health} blood {c.BloodCost} bones {c.BonesCost} [{Sigils(c.Abilities)}]{special}");
        }
    }

    /// <summary>
    /// Names come from AbilitiesUtil.GetInfo; an ability with no info prints its enum name or
    /// number.
    /// </summary>
    private static string Sigils(IEnumerable<Ability> abilities) =>
        string.Join(", ", abilities.Select(a => AbilitiesUtil.GetInfo(a).rulebookName));
}
