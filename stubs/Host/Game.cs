// The host's game part (a stand-in for the game's own flow, not the game): start-up, then one command a line.
using GameData;
using LevelGeneration;
using Player;
using SNetwork;
using StandIn;
using UnityEngine;

namespace Host
{
    public class Game
    {
        private const float MaxPhaseSeconds = 600f;
        private const int PlayerSlots = 4;

        /// <summary>The game's start-up, in the game's order.</summary>
        public void Start()
        {
            GameDataInit.Initialize();
            CellSettingsManager.Setup();
            CellMenu.CM_PageRundown_New.Setup();
            GuiManager.Setup();
            GPUC_Setup.SetupPools();
        }

        /// <summary>Runs one command; false for a line it does not know.</summary>
        public bool Run(string line)
        {
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith('#')) return true;
            var arg = words.Length > 1 ? words[1] : "";
            switch (words[0].ToLowerInvariant())
            {
                case "drop": Drop(); return true;
                case "leave": Leave(); return true;
                case "wait": Engine.Frames(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); return true;
                case "press": Engine.Press(Key(arg)); Engine.Frame(); return true;
                case "hold": Engine.Hold(Key(arg)); Engine.Frame(); return true;
                case "release": Engine.Release(Key(arg)); Engine.Frame(); return true;
                case "wield": Wield(Enum.Parse<InventorySlot>(arg, true)); return true;
                case "terminal": Terminal(line.Trim()[words[0].Length..].Trim()); return true;
                case "pickup": Act(PlayerActions.PickUp); return true;
                case "use": Act(PlayerActions.Use); return true;
                case "walk": Act(p => { p.transform.position = new Vector3(Number(arg), 0f, Number(words.ElementAtOrDefault(2) ?? "")); return true; }); return true;
                case "gear": ChooseGear(arg); Engine.Frame(); return true;
                case "look": Act(p => { p.FPSCamera.transform.LookAt(new Vector3(Number(arg), Number(words.ElementAtOrDefault(2) ?? ""), Number(words.ElementAtOrDefault(3) ?? ""))); return true; }); return true;
                case "open": Act(PlayerActions.Open); return true;
                case "fall": Act(p => PlayerActions.Fall(p, Number(arg))); return true;
                default: return false;
            }
        }

        /// <summary>A KeyCode name, or an InputAction name for the key it is bound to.</summary>
        private static KeyCode Key(string name)
            => Enum.TryParse<InputAction>(name, true, out var action) ? InputMapper.KeyFor(action) : Enum.Parse<KeyCode>(name, true);

        /// <summary>The local player takes a slot's item in hand.</summary>
        private static void Wield(InventorySlot slot)
        {
            var agent = PlayerManager.GetLocalPlayerAgent() ?? throw new ArgumentException("no local player in a level");
            agent.Inventory.Wield(slot, PlayerBackpackManager.LocalBackpack!.TryGetBackpackItem(slot, out var item) ? item!.Instance : null);
            Engine.Frame();
        }

        /// <summary>The local player types a line into the level's terminal.</summary>
        private static void Terminal(string text)
        {
            var terminal = Engine.Live<LG_ComputerTerminal>().FirstOrDefault() ?? throw new ArgumentException("no terminal in this level");
            terminal.m_command.EvaluateInput(text);
            Engine.Frame();
        }

        private static float Number(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A player's action, by the local player, then a frame.</summary>
        private static void Act(Func<PlayerAgent, bool> action)
        {
            if (PlayerManager.GetLocalPlayerAgent() is { } player && !action(player)) Console.WriteLine("nothing to do");
            Engine.Frame();
        }

        /// <summary>The local player picks a gear row of the loadout (by name or id) for its slot and wields it.</summary>
        private static void ChooseGear(string name)
        {
            var block = PlayerOfflineGearDataBlock.GetBlock(name) ?? (uint.TryParse(name, out var id) ? PlayerOfflineGearDataBlock.GetBlock(id) : null)
                ?? throw new ArgumentException($"No gear named {name}.");
            var gear = new Gear.GearIDRange(block.GearJSON);
            PlayerBackpackManager.EquipLocalGear(gear);
            PlayerManager.GetLocalPlayerAgent()?.Sync.WantsToWieldSlot(gear.Slot);
        }

        /// <summary>The elevator ride from the lobby, in the game's order, then the level.</summary>
        public void Drop()
        {
            SpawnPlayers();
            ElevatorRide.StartPreReleaseSequence();
            RunWhile(() => ElevatorRide.PreReleasePlaying);
            ElevatorRide.StartElevatorRide();
            GameStateManager.ChangeState(eGameStateName.Generating);
            GTFO.API.LevelAPI.BuildStart();
            Builder.Build();
            foreach (var agent in PlayerManager.PlayerAgentsInLevel)
                agent.CourseNode = AIGraph.AIG_CourseNode.s_allNodes.OrderBy(n => (n.Position - agent.transform.position).sqrMagnitude).First();
            var ride = ElevatorRide.Current!;
            RunWhile(() => ride.State != ElevatorRideState.InLevel);
            new GS_InLevel().Enter();
            GTFO.API.LevelAPI.EnterLevel();
            ElevatorRide.StopElevatorRide();
        }

        /// <summary>Bots fill the empty slots; every player rides the elevator down and steps off side by side, facing +z.</summary>
        private static void SpawnPlayers()
        {
            if (PlayerManager.PlayerAgentsInLevel.Count > 0) return;
            while (SNet.Slots.Count < PlayerSlots)
                SNet.AddPlayer(Enumerable.Range(2, 40).Select(l => (ulong)l).First(l => SNet.Slots.All(p => p.Lookup != l)), $"Bot {SNet.Slots.Count(p => p.IsBot) + 1}", true);
            for (var i = 0; i < SNet.Slots.Count; i++)
                PlayerManager.SpawnPlayerAgent(SNet.Slots[i], new Vector3(i * 1.5f, 0f, 0f), Quaternion.identity);
        }

        /// <summary>Back to the lobby: the level's objects go.</summary>
        public void Leave()
        {
            GTFO.API.LevelAPI.LevelCleanup();
            PlayerManager.PlayerAgentsInLevel.Clear();
            PlayerBackpackManager.Backpacks.Clear();
            AIGraph.AIG_CourseNode.s_allNodes.Clear();
            GuiManager.PlayerLayer?.StopAllCoroutines(); // the level's pending HUD messages go with it
            Engine.UnloadLevel();
            FocusStateManager.ChangeState(eFocusState.MainMenu);
            GameStateManager.ChangeState(eGameStateName.Lobby);
        }

        private static void RunWhile(Func<bool> condition)
        {
            for (var t = 0f; condition() && t < MaxPhaseSeconds; t += Engine.FrameSeconds) Engine.Frame();
        }
    }
}
