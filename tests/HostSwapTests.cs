using System;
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
    const string ConfigPath = "BepInEx/config/Belririx.EmpressHostSwap.cfg";
    readonly StringWriter output = new();
    readonly GameObject host = new();
    EmpressHostSwap plugin;

    string Output => output.ToString();

    void Load(string config = "", int localActor = 2, string scene = "Level1")
    {
        Console.SetOut(output);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText(ConfigPath, "[HostSwap]\n" + config);
        SceneManagerField("active").SetValue(null, default(Scene));
        if (scene != null) SceneManager.LoadScene(scene);
        PhotonNetwork.LocalPlayer = new Player { ActorNumber = localActor };
        PhotonNetwork.AutomaticallySyncScene = false;
        BigMessageUI.instance = new BigMessageUI();
        MenuManager.instance = new MenuManager();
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

    public void Dispose()
    {
        UnityEngine.Object.Destroy(host);
        plugin?.Unpatch();
        File.Delete(ConfigPath);
    }

    [Fact]
    public void Load_BindsSettingsFromTheConfigFile()
    {
        Load("# banner\nPhase1FontSize = 30\n");
        Switch();
        Frames(1);
        Assert.Contains("Belririx.EmpressHostSwap v1.1.1 loaded", Output);
        Assert.Contains("EMPRESS HOST SWAP (30)", Output);
        Frames(20);
        Assert.Contains("NEW HOST: Alice (50)", Output);
    }
}
