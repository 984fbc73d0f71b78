// Stand-in for the game's CellMenu (the lobby's menu pages): the rundown page, which draws nothing.
namespace CellMenu
{
    public class CM_PageRundown_New : UnityEngine.MonoBehaviour
    {
        public CM_PageRundown_New(IntPtr pointer) : base(pointer) { }
    }
}
