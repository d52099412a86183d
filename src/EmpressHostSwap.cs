/*
 * Shows a two-phase banner when the session's master client changes and, after a delay, has only
 * the new master reload the active scene over Photon. A Harmony prefix on
 * NetworkManager.OnMasterClientSwitched calls StartHostSwap, which resets the banner state that
 * Update draws each frame and starts HostSwapRoutine. The routine turns on AutomaticallySyncScene
 * before LoadLevel and keeps the previous value, which OnSceneLoaded puts back. Any scene load
 * also ends the banner. The banner still shows when the reload option is off.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Empress.HostSwap
{
    [BepInPlugin("Belririx.EmpressHostSwap", "EmpressHostSwap", "1.1.1")]
    public class EmpressHostSwap : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and read by the static Logger and by the Harmony prefix, so both depend on
        /// Awake having run.
        /// </summary>
        internal static EmpressHostSwap Instance { get; private set; }
        private ManualLogSource _logger => base.Logger;
        /// <summary>
        /// Hides the base Logger so static code can log through the single plugin instance.
        /// </summary>
        internal static new ManualLogSource Logger => Instance._logger;
        internal Harmony Harmony { get; set; }

        private ConfigEntry<bool> _autoReloadEnabled;
        private ConfigEntry<float> _reloadDelaySeconds;
        private ConfigEntry<bool> _showUi;
        private ConfigEntry<float> _uiYOffset;
        private ConfigEntry<float> _phase1FontSize;
        private ConfigEntry<float> _phase2FontSize;

        private string newHostName = string.Empty;
        private bool swapActive;
        private float swapTimer;
        private Coroutine _hostSwapRoutine;

        // Auto-sync management
        private bool _restoreAutoSync;
        private bool _autoSyncPrev;

        // UI
        private bool _basePosCaptured;
        private Vector2 _bigMsgBasePos;

        private void Awake()
        {
            // Assigned first because the Logger call at the end of Awake goes through Instance.
            Instance = this;

            _autoReloadEnabled = Config.Bind("HostSwap", "AutoReloadCurrentLevel", true,
                "Reload current scene after host switch.");
            _reloadDelaySeconds = Config.Bind("HostSwap", "ReloadDelaySeconds", 2.5f,
                "Delay before reloading current scene.");
            _showUi = Config.Bind("HostSwap", "ShowUI", true,
                "Show host swap UI.");
            _uiYOffset = Config.Bind("HostSwap", "UIVerticalOffset", 120f,
                "Vertical offset applied to BigMessageUI.");
            _phase1FontSize = Config.Bind("HostSwap", "Phase1FontSize", 56f,
                "Font size for the first banner.");
            _phase2FontSize = Config.Bind("HostSwap", "Phase2FontSize", 50f,
                "Font size for the second banner.");

            gameObject.transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            SceneManager.sceneLoaded += OnSceneLoaded;

            Patch();
            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} loaded");
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        internal void Patch()
        {
            // Reuses one Harmony instance keyed by the plugin GUID, so Unpatch removes exactly
            // these patches.
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();
        }

        internal void Unpatch()
        {
            Harmony?.UnpatchSelf();
        }

        internal void StartHostSwap(Player newMaster)
        {
            // A missing or empty nickname falls back to the actor number; for example, an empty
            // name with actor 3 gives "Player 3".
            newHostName = string.IsNullOrEmpty(newMaster?.NickName)
                ? $"Player {newMaster?.ActorNumber}"
                : newMaster.NickName;

            // Restarting the timer and restoring the captured position makes a swap during a
            // running banner start again from phase one.
            swapTimer = 0f;
            swapActive = true;
            RestoreBigMessagePosition();

            Logger.LogInfo($"Master client switched to {newHostName} (Actor {newMaster?.ActorNumber}).");

            if (_autoReloadEnabled.Value)
            {
                // A newer switch replaces a reload still waiting for an earlier master.
                if (_hostSwapRoutine != null) StopCoroutine(_hostSwapRoutine);
                _hostSwapRoutine = StartCoroutine(HostSwapRoutine(newMaster, _reloadDelaySeconds.Value));
            }
            else
            {
                Logger.LogInfo("AutoReloadCurrentLevel=false; not reloading scene after host switch.");
            }
        }

        private IEnumerator HostSwapRoutine(Player newMaster, float delay)
        {
            // Counts unscaled time, so a zero time scale does not stall the reload; with a delay
            // of zero or less the loop is skipped.
            float t = 0f;
            while (t < delay)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }

            // Only the client whose actor number matches the new master calls LoadLevel; the
            // others rely on the master's synced load.
            if (PhotonNetwork.LocalPlayer != null &&
                newMaster != null &&
                PhotonNetwork.LocalPlayer.ActorNumber == newMaster.ActorNumber)
            {
                string activeScene = SceneManager.GetActiveScene().name;
                Logger.LogInfo($"I am the new master. Reloading scene '{activeScene}' to rebuild authority and physics.");

                // The previous setting is saved so OnSceneLoaded can restore it once the reload
                // finishes.
                _autoSyncPrev = PhotonNetwork.AutomaticallySyncScene;
                _restoreAutoSync = true;
                PhotonNetwork.AutomaticallySyncScene = true;

                try
                {
                    PhotonNetwork.LoadLevel(activeScene);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to PhotonNetwork.LoadLevel('{activeScene}'): {ex}");
                    // A failed LoadLevel brings no sceneLoaded event, so the setting is restored
                    // here instead.
                    if (_restoreAutoSync)
                    {
                        PhotonNetwork.AutomaticallySyncScene = _autoSyncPrev;
                        _restoreAutoSync = false;
                    }
                }
            }
            else
            {
                Logger.LogInfo("This client is not the new master; waiting for master-driven level sync.");
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Runs on every scene load, so the setting is restored by whichever load comes next,
            // not only the reload.
            if (_restoreAutoSync)
            {
                PhotonNetwork.AutomaticallySyncScene = _autoSyncPrev;
                _restoreAutoSync = false;
                Logger.LogInfo($"Restored PhotonNetwork.AutomaticallySyncScene={_autoSyncPrev} after reload.");
            }

            // Any scene change ends the banner, and the next swap captures the position again.
            swapActive = false;
            RestoreBigMessagePosition();
        }

        // Takes the offset back off, so the next swap captures the original position.
        private void RestoreBigMessagePosition()
        {
            if (_basePosCaptured && BigMessageUI.instance != null)
            {
                BigMessageUI.instance.showPosition = _bigMsgBasePos;
            }
            _basePosCaptured = false;
        }

        private void Update()
        {
            if (!_showUi.Value || !swapActive) return;

            if (BigMessageUI.instance != null)
            {
                // The base position is taken once per swap so the offset is added to the original
                // value, not again every frame; base (0,0) with offset 120 stays at (0,120).
                if (!_basePosCaptured)
                {
                    _bigMsgBasePos = BigMessageUI.instance.showPosition;
                    _basePosCaptured = true;
                }

                BigMessageUI.instance.showPosition = _bigMsgBasePos + new Vector2(0f, _uiYOffset.Value);
            }

            swapTimer += Time.unscaledDeltaTime;
            // Cycles 0 to 3 dots every 4/3 seconds; at 0.5 s, 1.5 gives 1 dot, and at 1.2 s, 3.6
            // gives 3 dots.
            int dotCount = Mathf.Clamp((int)((swapTimer * 3f) % 4f), 0, 3);
            string dots = new string('.', dotCount);

            // Phase one lasts 1.5 seconds and phase two until 4.5 seconds, and BigMessage is
            // called again every frame.
            if (swapTimer < 1.5f)
            {
                if (BigMessageUI.instance != null)
                {
                    BigMessageUI.instance.BigMessage(
                        "EMPRESS HOST SWAP" + dots,
                        "",
                        _phase1FontSize.Value,
                        Color.magenta,
                        Color.white);
                }
            }
            else if (swapTimer < 4.5f)
            {
                if (BigMessageUI.instance != null)
                {
                    BigMessageUI.instance.BigMessage(
                        "NEW HOST: " + newHostName,
                        "",
                        _phase2FontSize.Value,
                        Color.cyan,
                        Color.white);
                }
                else if (MenuManager.instance != null)
                {
                    MenuManager.instance.PagePopUp(
                        "Empress Host Swap",
                        Color.cyan,
                        "New host: " + newHostName,
                        "Ok",
                        true);
                    // The pop-up stays open until closed, so it is opened once and the swap ends.
                    swapActive = false;
                }
            }
            else
            {
                swapActive = false;
                RestoreBigMessagePosition();
            }
        }
    }

    [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnMasterClientSwitched))]
    internal static class HostSwapPatch
    {
        private static bool Prefix(Player _newMasterClient)
        {
            EmpressHostSwap.Instance.StartHostSwap(_newMasterClient);
            // Returning false skips the original OnMasterClientSwitched, so only the plugin's
            // handling runs.
            return false;
        }
    }
}
