/*
 * Reads settings from another BepInEx plugin, located by PluginId, through reflection and exposes
 * them as wing-color and third-person camera controls. The constructor binds public static methods
 * to typed delegates and fetches a private static config entry. The wing and camera bindings fail
 * independently, and each failure sets its own flag so that later calls fall back instead of
 * throwing. When the wing API is unusable, LocalColor reads Photon player and room custom
 * properties, applying the same rules RemoteColor uses for other players.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
namespace LanvaTor
{
    internal sealed class GameToolsBridge
    {
        internal const string PluginId = "zichen.gametools";
        readonly Func<bool> wingsEnabled, windowOpen, cosmeticsEnabled;
        readonly Func<int> colorIndex;
        readonly BepInEx.Configuration.ConfigEntry<bool> thirdPerson;
        readonly Action saveGameToolsConfig;
        readonly ManualLogSource log;
        /// <summary>
        /// These flags are set on the first failure and nothing in this class clears them, so a
        /// broken API stays off for the lifetime of the instance.
        /// </summary>
        bool localApiFailed, cameraApiFailed;
        internal GameToolsBridge(ManualLogSource log) {
            this.log = log;
            PluginInfo plugin;
            // A missing or destroyed plugin instance leaves every delegate null, so all Has*
            // properties report false and LocalColor falls back to room properties.
            if (!Chainloader.PluginInfos.TryGetValue(PluginId, out plugin) || !plugin.Instance)
                return;
            var type = plugin.Instance.GetType();
            try {
                wingsEnabled = Bind<bool>(type, "IsWingsAlwaysShowEnabled");
                colorIndex = Bind<int>(type, "GetWingsColorIndex");
                // IsWindowOpen is optional, so its presence is checked first to keep its absence
                // from marking the whole wing API as failed.
                if (type.GetMethod("IsWindowOpen", BindingFlags.Static | BindingFlags.Public, null,
                                   Type.EmptyTypes, null) != null)
                    windowOpen = Bind<bool>(type, "IsWindowOpen");
                log.LogInfo($"GameTools {plugin.Metadata.Version} wing settings connected.");
            } catch (Exception ex) {
                localApiFailed = true;
                log.LogWarning($"GameTools wing API unavailable. Using room properties online. {ex.Message}");
            }
            try {
                // A missing field or an entry of another type becomes an exception here, so the
                // catch below turns camera control off.
                thirdPerson = type.GetField("_cfgThirdPersonEnabled",
                    BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null)
                    as BepInEx.Configuration.ConfigEntry<bool>
                    ?? throw new MissingFieldException(type.FullName, "_cfgThirdPersonEnabled");
                cosmeticsEnabled = Bind<bool>(type, "IsCosmeticsEnabled");
                var save = type.GetMethod("SaveRuntimeConfig", BindingFlags.Static | BindingFlags.Public,
                    null, Type.EmptyTypes, null);
                if (save == null || save.ReturnType != typeof(void))
                    throw new MissingMethodException(type.FullName, "SaveRuntimeConfig");
                saveGameToolsConfig = (Action)Delegate.CreateDelegate(typeof(Action), save);
            } catch (Exception ex) {
                DisableCameraControl(ex);
            }
        }
        internal bool IsMenuOpen => !localApiFailed && windowOpen?.Invoke() == true;
        internal bool HasWingSync => wingsEnabled != null && colorIndex != null && !localApiFailed;
        internal bool HasCameraControl => thirdPerson != null && !cameraApiFailed;
        internal bool ThirdPersonEnabled => HasCameraControl && thirdPerson.Value;
        /// <summary>
        /// Visuals and camera toggling share one check, which asks the plugin whether cosmetics are
        /// on and disables camera control if that call throws.
        /// </summary>
        internal bool VisualsEnabled => CanToggleCamera();
        internal bool CanToggleCamera() {
            if (!HasCameraControl) return false;
            try { return cosmeticsEnabled.Invoke(); }
            catch (Exception ex) { DisableCameraControl(ex); return false; }
        }
        internal void ToggleThirdPerson() {
            if (!CanToggleCamera()) return;
            // Flips the plugin's own config entry and then asks the plugin to persist it; a throw
            // from either step disables camera control.
            try { thirdPerson.Value = !thirdPerson.Value; saveGameToolsConfig();
            } catch (Exception ex) { DisableCameraControl(ex); }
        }
        void DisableCameraControl(Exception ex) {
            cameraApiFailed = true;
            log.LogWarning($"GameTools camera control unavailable. {ex.Message}");
        }
        internal WingPalette LocalColor() {
            if (wingsEnabled != null && !localApiFailed) {
                try {
                    // When the plugin's always-show setting is off, the local player gets
                    // ModeDefault even online, without reading properties.
                    return wingsEnabled.Invoke()
                        ? NormalizeColor(colorIndex.Invoke()) : WingPalette.ModeDefault;
                } catch (Exception ex) {
                    localApiFailed = true;
                    log.LogWarning($"GameTools wing API stopped responding. Using room properties online. {ex.Message}");
                }
            }
            // After a failure, the local player is resolved from its published properties like any
            // other player; outside a room there is nothing to read.
            return PhotonNetwork.InRoom ? RemoteColor(PhotonNetwork.LocalPlayer) : WingPalette.ModeDefault;
        }
        internal static WingPalette RemoteColor(Player owner) {
            if (!PlayerFlag(owner, "GT_WingsAlwaysShow")) return WingPalette.ModeDefault;
            // Wings are host-controlled only for guests. The host's own
            // restriction flag must not hide the host's global wings.
            if (!owner.IsMasterClient && HostBlocksGuestWings()) return WingPalette.ModeDefault;
            // A flagged player without an int color index still shows wings, defaulting to Blue.
            return owner.CustomProperties.TryGetValue("GT_WingsColorIndex", out var value) && value is int i
                ? NormalizeColor(i) : WingPalette.Blue;
        }
        internal static bool HostBlocksGuestWings() {
            var host = PhotonNetwork.MasterClient;
            // Guests are blocked only when the host carries the active flag and the room carries
            // the prohibit flag; a null host or room reads as not blocked.
            return PlayerFlag(host, "GT_Active")
                && Flag(PhotonNetwork.CurrentRoom?.CustomProperties, "GT_ProhibitOthers");
        }
        internal static bool PlayerFlag(Player player, string key) =>
            Flag(player?.CustomProperties, key);
        /// <summary>
        /// Index 1 maps to Pink, 3 to RedBlue, and any other value, such as 0, 2 or -1, to Blue.
        /// </summary>
        static WingPalette NormalizeColor(int index) =>
            index == 1 ? WingPalette.Pink : index == 3 ? WingPalette.RedBlue : WingPalette.Blue;
        /// <summary>
        /// A key counts as set only when its value is a boxed true; a null table, a missing key or
        /// a non-bool value all read as false.
        /// </summary>
        static bool Flag(Hashtable properties, string key) =>
            properties?.TryGetValue(key, out var value) == true && value is bool flag && flag;
        static Func<T> Bind<T>(Type type, string name) {
            var method = type.GetMethod(name, BindingFlags.Static | BindingFlags.Public,
                                        null, Type.EmptyTypes, null);
            // Needs a parameterless public static method returning exactly T; otherwise the
            // exception lands in the constructor's matching catch.
            if (method == null || method.ReturnType != typeof(T))
                throw new MissingMethodException(type.FullName, name);
            return (Func<T>)Delegate.CreateDelegate(typeof(Func<T>), method);
        }
    }
}
