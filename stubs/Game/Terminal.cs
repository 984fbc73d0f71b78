// Stand-in for the game's terminals: the command interpreter (it keeps what was typed) and the level's terminal
// items by key, each with a locator position and a ping.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LevelGeneration
{
    public interface iTerminalItem
    {
        uint TerminalItemId { get; }
        Vector3 LocatorBeaconPosition { get; }
        void PlayPing();
    }

    public class LG_GenericTerminalItem : MonoBehaviour, iTerminalItem
    {
        public LG_GenericTerminalItem(IntPtr pointer) : base(pointer) { }
        public string TerminalItemKey { get; set; } = "";
        public uint TerminalItemId { get; set; }
        public Vector3 LocatorBeaconPosition => transform.position;
        public int Pings { get; private set; }
        public void PlayPing() => Pings++;
    }

    public class LG_ComputerTerminalCommandInterpreter
    {
        public List<string> Inputs { get; } = new();

        /// <summary>The terminal's own handling of a typed line.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EvaluateInput(string inputString) => Inputs.Add(inputString);
    }

    public class LG_ComputerTerminal : MonoBehaviour
    {
        public LG_ComputerTerminal(IntPtr pointer) : base(pointer) { }
        public LG_ComputerTerminalCommandInterpreter m_command { get; } = new();
    }

    public class LG_LevelInteractionManager
    {
        public static LG_LevelInteractionManager? Current { get; set; }
        public Dictionary<string, iTerminalItem> m_terminalItemsByKeyString { get; } = new();

        /// <summary>A terminal item at a spot in the level, found by its key.</summary>
        public LG_GenericTerminalItem Register(string key, uint id, Vector3 at)
        {
            var item = new GameObject(key).AddComponent<LG_GenericTerminalItem>();
            item.transform.position = at;
            item.TerminalItemKey = key;
            item.TerminalItemId = id;
            m_terminalItemsByKeyString[key] = item;
            return item;
        }
    }
}
