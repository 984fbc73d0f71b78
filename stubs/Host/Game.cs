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
                case "gear": ChooseGear(arg); Engine.Frame(); return true;
                default: return false;
            }
        }

        /// <summary>A key by KeyCode name, or the key an InputAction is bound to.</summary>
        private static KeyCode Key(string name) => Enum.TryParse<InputAction>(name, true, out var action) ? InputMapper.KeyOf(action) : Enum.Parse<KeyCode>(name, true);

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
            ElevatorRide.StartPreReleaseSequence();
            RunWhile(() => ElevatorRide.PreReleasePlaying);
            ElevatorRide.StartElevatorRide();
            Builder.Build();
            var ride = ElevatorRide.Current!;
            RunWhile(() => ride.State != ElevatorRideState.InLevel);
            SpawnPlayers();
            new GS_InLevel().Enter();
            ElevatorRide.StopElevatorRide();
        }

        /// <summary>Bots fill the empty slots; every player steps off the elevator side by side, facing +z.</summary>
        private static void SpawnPlayers()
        {
            for (var i = SNet.Slots.Count; i < PlayerSlots; i++) SNet.AddPlayer((ulong)i + 1, $"Bot {i}", true);
            for (var i = 0; i < SNet.Slots.Count; i++)
                PlayerManager.SpawnPlayerAgent(SNet.Slots[i], new Vector3(i * 1.5f, 0f, 0f), Quaternion.identity);
        }

        /// <summary>Back to the lobby: the level's objects go.</summary>
        public void Leave()
        {
            PlayerManager.PlayerAgentsInLevel.Clear();
            PlayerBackpackManager.Backpacks.Clear();
            AIGraph.AIG_CourseNode.s_allNodes.Clear();
            Engine.UnloadLevel();
            FocusStateManager.ChangeState(eFocusState.MainMenu);
            GameStateManager.CurrentStateName = eGameStateName.Lobby;
        }

        private static void RunWhile(Func<bool> condition)
        {
            for (var t = 0f; condition() && t < MaxPhaseSeconds; t += Engine.FrameSeconds) Engine.Frame();
        }
    }
}
