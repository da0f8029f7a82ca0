// Stand-ins for the other outside code that EvnoFen calls: Photon (Photon.Pun), Steamworks,
// TextMeshPro (TMPro), Unity's Input System and the optional SharedUpgradesPlus plug-in. None is
// the real library: each holds only what EvnoFen, the example and the tests call.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem.Controls;

namespace Photon.Pun
{
    /// <summary>
    /// The room state: InRoom makes the game multiplayer; IsMasterClient says this client hosts.
    /// </summary>
    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static bool IsMasterClient;
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly List<PhotonView> Live = new();
        public int ViewID;
        public bool IsMine;

        public static PhotonView Find(int viewID) => Live.FirstOrDefault(view => view.ViewID == viewID);

        private void Awake() => Live.Add(this);
        private void OnDestroy() => Live.Remove(this);
    }
}

namespace Steamworks
{
    /// <summary>
    /// There is no Steam client here, so it is never valid.
    /// </summary>
    public static class SteamClient
    {
        public static bool IsValid => false;
        public static SteamId SteamId => default;
    }

    public struct SteamId
    {
        public ulong Value;

        public override string ToString() => Value.ToString();
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text;
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new();

        public readonly KeyControl digit0Key = new(), digit1Key = new(), digit2Key = new(), digit3Key = new(),
            digit4Key = new(), digit5Key = new(), digit6Key = new(), digit7Key = new(), digit8Key = new(), digit9Key = new();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        private int _pressedFrame = -1;

        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;

        /// <summary>
        /// The host's part presses the key for the next frame only.
        /// </summary>
        public void Press() => _pressedFrame = Time.frameCount + 1;
    }
}

namespace SharedUpgradesPlus
{
    [BepInPlugin("Vippy.SharedUpgradesPlus", "SharedUpgradesPlus", "1.0.0")]
    public sealed class SharedUpgradesPlusPlugin : BaseUnityPlugin
    {
    }
}

namespace SharedUpgradesPlus.Services
{
    public static class CompatibilityService
    {
        /// <summary>
        /// No other upgrade mod shares a key here, so no key is shared already.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsSharedByMoreUpgrades(string upgradeKey) => false;
    }
}
