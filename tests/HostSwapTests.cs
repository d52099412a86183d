using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Empress.HostSwap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The plug-in is loaded as the loader does and the switch raised as Photon does; the stand-ins
// hold static state, so the tests run one at a time and each cleans up after itself.
public class HostSwapTests : IDisposable
{
    /// <summary>
    /// Matches the path BaseUnityPlugin builds from the plug-in's GUID, so the file Load writes is
    /// the one the plug-in reads.
    /// </summary>
    const string ConfigPath = "BepInEx/config/Belririx.EmpressHostSwap.cfg";
    readonly StringWriter output = new();
    readonly GameObject host = new();
    EmpressHostSwap plugin;

    string Output => output.ToString();

    void Load(string config = "", int localActor = 2, string scene = "Level1")
    {
        // Redirected before the plug-in loads, so its load message lands in Output.
        Console.SetOut(output);
        Directory.CreateDirectory("BepInEx/config");
        // The [HostSwap] header comes first, so each line passed in binds as a HostSwap key; an
        // empty config leaves every setting at its default.
        File.WriteAllText(ConfigPath, "[HostSwap]\n" + config);
        // SceneManager's state is static, so this clears the scene a previous test left active;
        // with scene null, the active scene then has no name.
        SceneManagerField("active").SetValue(null, default(Scene));
        if (scene != null) SceneManager.LoadScene(scene);
        PhotonNetwork.LocalPlayer = new Player { ActorNumber = localActor };
        // Reset because the reload tests change it and it outlives each test.
        PhotonNetwork.AutomaticallySyncScene = false;
        BigMessageUI.instance = new BigMessageUI();
        MenuManager.instance = new MenuManager();
        // The stub's AddComponent calls Awake at once, so the plug-in is bound and patched when
        // this returns.
        plugin = host.AddComponent<EmpressHostSwap>();
    }

    static FieldInfo SceneManagerField(string name) =>
        typeof(SceneManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

    static void Switch(string nickName = "Alice", int actor = 2) =>
        new NetworkManager().OnMasterClientSwitched(new Player { NickName = nickName, ActorNumber = actor });

    static void Frames(int count)
    {
        for (int i = 0; i < count; i++) MonoBehaviour.RunFrame(0.1f);
    }

    // Whether the banner still runs: Update moves showPosition back up on the next frame.
    static bool Shown()
    {
        BigMessageUI.instance.showPosition = default;
        Frames(1);
        return BigMessageUI.instance.showPosition != default;
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(host);
        plugin?.Unpatch();
        File.Delete(ConfigPath);
        // Removes every sceneLoaded subscriber, test probes included, so none carries into the
        // next test.
        SceneManagerField("sceneLoaded").SetValue(null, null);
    }

    [Fact]
    public void Load_BindsSettingsFromTheConfigFile()
    {
        Load("# banner\nPhase1FontSize = 30\n");
        Switch();
        Frames(1);
        // Phase 1 takes Phase1FontSize from the file, while phase 2 keeps its default size of 50.
        Assert.Contains("Belririx.EmpressHostSwap v1.1.1 loaded", Output);
        Assert.Contains("EMPRESS HOST SWAP (30)", Output);
        Frames(20);
        Assert.Contains("NEW HOST: Alice (50)", Output);
    }

    [Fact]
    public void Switch_IsHandledByThePrefixAlone()
    {
        Load();
        Switch();
        // An empty nickname is logged as Player plus the actor number.
        Switch("", 3);
        Assert.Contains("Master client switched to Alice (Actor 2).", Output);
        Assert.Contains("Master client switched to Player 3 (Actor 3).", Output);
        // The stub's handler prints a line when it runs, so its absence shows the prefix skipped
        // it.
        Assert.DoesNotContain("NetworkManager.OnMasterClientSwitched ran", Output);
    }

    [Fact]
    public void Banner_CyclesDotsThenNamesTheHostUntilFourAndAHalfSeconds()
    {
        Load(localActor: 3);
        Switch();
        Frames(14);
        // The stub prints only when the text changes, so this is the dot cycle in order, back to
        // no dots; 56 is the default phase 1 size.
        Assert.Contains("SWAP (56)\nBigMessageUI: EMPRESS HOST SWAP. (56)\nBigMessageUI: EMPRESS HOST SWAP.. (56)\n"
            + "BigMessageUI: EMPRESS HOST SWAP... (56)\nBigMessageUI: EMPRESS HOST SWAP (56)\n", Output);
        Assert.DoesNotContain("NEW HOST", Output);
        Assert.Equal(new Vector2(0, 120), BigMessageUI.instance.showPosition);
        Frames(2);
        Assert.EndsWith("NEW HOST: Alice (50)\n", Output);
        Frames(27);
        // Shown adds a frame each call: at 44 frames (4.4 s) the banner still shows, and at 47
        // frames (4.7 s) it does not.
        Assert.True(Shown());
        Frames(2);
        Assert.False(Shown());
    }

    [Fact]
    public void Banner_SecondSwitchStartsAgainFromPhaseOne()
    {
        Load(localActor: 3);
        Switch();
        Frames(20);
        // A switch during phase 2 restarts the banner at phase 1 on the next frame.
        Switch("Bob", 4);
        Frames(1);
        Assert.EndsWith("EMPRESS HOST SWAP (56)\n", Output);
    }

    [Fact]
    public void Banner_ShowUIFalseShowsNothing()
    {
        Load("ShowUI = false\n");
        Switch();
        Frames(20);
        Assert.DoesNotContain("BigMessageUI", Output);
        Assert.DoesNotContain("MenuManager", Output);
    }

    [Fact]
    public void Banner_WithoutBigMessageUIPhaseTwoPopsUp()
    {
        Load(localActor: 3);
        // With no BigMessageUI, phase 2 names the host in a MenuManager pop-up instead.
        BigMessageUI.instance = null;
        Switch();
        Frames(16);
        Assert.EndsWith("MenuManager pop-up: Empress Host Swap: New host: Alice\n", Output);
    }

    [Fact]
    public void Reload_AfterTheDelayWithSceneSyncOn()
    {
        var syncAtLoads = new List<bool>();
        // Subscribed before Load, so it also records Load's own scene load, which gives the first
        // false.
        Action<Scene, LoadSceneMode> probe = (scene, mode) => syncAtLoads.Add(PhotonNetwork.AutomaticallySyncScene);
        SceneManager.sceneLoaded += probe;
        Load();
        Switch();
        Frames(20);
        Assert.Single(syncAtLoads);
        Frames(10);
        Assert.Contains("I am the new master. Reloading scene 'Level1'", Output);
        // The reload ran with scene sync on, and the setting is back to false afterwards.
        Assert.Equal(new[] { false, true }, syncAtLoads);
        Assert.False(PhotonNetwork.AutomaticallySyncScene);
    }

    [Fact]
    public void Reload_NotOnAnotherClient()
    {
        Load(localActor: 3);
        Switch();
        Frames(30);
        Assert.Contains("This client is not the new master; waiting for master-driven level sync.", Output);
        Assert.DoesNotContain("Reloading", Output);
    }

    [Fact]
    public void Reload_OffStillShowsTheBanner()
    {
        Load("AutoReloadCurrentLevel = false\n");
        Switch();
        Frames(30);
        Assert.Contains("AutoReloadCurrentLevel=false; not reloading scene after host switch.", Output);
        Assert.DoesNotContain("Reloading", Output);
        Assert.Contains("NEW HOST: Alice", Output);
    }

    [Fact]
    public void Reload_FailedLoadLevelPutsTheSettingBack()
    {
        // No scene is loaded, so the active scene has no name and the stub's LoadLevel throws; the
        // plug-in reports the failure and still puts the setting back.
        Load(scene: null);
        Switch();
        Frames(30);
        Assert.Contains("Failed to PhotonNetwork.LoadLevel", Output);
        Assert.False(PhotonNetwork.AutomaticallySyncScene);
    }

    [Fact]
    public void SceneLoaded_RestoresTheSettingAndEndsTheBanner()
    {
        Load();
        Switch();
        Frames(30);
        Assert.Contains("Restored PhotonNetwork.AutomaticallySyncScene=False after reload.", Output);
        Assert.False(Shown());
    }

    [Fact]
    public void SceneLoaded_AnyLoadEndsTheBanner()
    {
        // Actor 3 is not the new master, so there is no reload, and only the test's own load can
        // end the banner.
        Load(localActor: 3);
        Switch();
        Frames(1);
        SceneManager.LoadScene("Level2");
        Assert.False(Shown());
    }

    [Fact]
    public void Teardown_DestroyUnsubscribesAndUnpatchRestoresTheHandler()
    {
        Load();
        UnityEngine.Object.Destroy(host);
        // A null field means no subscriber is left, so OnDestroy took the plug-in's handler off.
        Assert.Null(SceneManagerField("sceneLoaded").GetValue(null));
        plugin.Unpatch();
        Switch();
        // After Unpatch, the game's own handler runs again.
        Assert.Contains("NetworkManager.OnMasterClientSwitched ran", Output);
    }
}
