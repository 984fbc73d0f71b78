// Stand-in for the game's menus and settings: the rundown page with its TextMeshPro header, the settings manager
// (values kept, Apply-and-save counted), and the revive interaction. Nothing is drawn or written to disk.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TMPro
{
    public class TextMeshPro : MonoBehaviour
    {
        public TextMeshPro(IntPtr pointer) : base(pointer) { }
        public string text { get; set; } = "";
        public void SetText(string value) => text = value;
    }
}

namespace CellMenu
{
    public class CM_PageRundown_New : MonoBehaviour
    {
        public CM_PageRundown_New(IntPtr pointer) : base(pointer) { }

        public static CM_PageRundown_New? Current { get; private set; }
        public TMPro.TextMeshPro m_textRundownHeader { get; set; } = null!;

        /// <summary>The page's setup: the header gets the rundown's title, then the header is updated.</summary>
        public static void Setup()
        {
            var page = new GameObject("CM_PageRundown_New");
            DontDestroyOnLoad(page);
            Current = page.AddComponent<CM_PageRundown_New>();
            Current.m_textRundownHeader = page.AddComponent<TMPro.TextMeshPro>();
            Current.m_textRundownHeader.SetText("<b>RUNDOWN</b>");
            Current.UpdateHeaderText();
        }

        /// <summary>Refreshes the header; the title itself stays as set up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateHeaderText() { }
    }
}

public enum eCellSettingID { Comms_UseToggle, Controls_UseSprintToggle, Controls_UseAimToggle, Controls_InverseStandOnJump }

public static class CellSettingsManager
{
    public static Dictionary<eCellSettingID, bool> BoolValues { get; } = new();
    public static int Saves { get; private set; }

    /// <summary>The settings manager's start-up: values loaded, then its post-setup.</summary>
    public static void Setup()
    {
        foreach (var id in Enum.GetValues<eCellSettingID>()) BoolValues.TryAdd(id, false);
        PostSetup();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PostSetup() { }

    public static void SetBoolValue(eCellSettingID id, bool value) => BoolValues[id] = value;
    public static void ApplyAndSave() => Saves++;
}

public class Interact_Revive : MonoBehaviour
{
    public Interact_Revive(IntPtr pointer) : base(pointer) { }
    public float InteractDuration { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup() => InteractDuration = 8f;
}
