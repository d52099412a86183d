// The host's part: the game's side, the loader's and Photon's master switch, then 6 s of frames.
// dotnet run --project example -- NICKNAME NEW_MASTER_ACTOR LOCAL_ACTOR [SCENE] [popup]
using Empress.HostSwap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

string scene = args.Length > 3 ? args[3] : "Level1";
PhotonNetwork.LocalPlayer = new Player { ActorNumber = int.Parse(args[2]) };
if (scene != "") SceneManager.LoadScene(scene);

new GameObject().AddComponent<EmpressHostSwap>();

if (args.Length < 5 || args[4] != "popup") BigMessageUI.instance = new BigMessageUI();
MenuManager.instance = new MenuManager();

new NetworkManager().OnMasterClientSwitched(new Player { NickName = args[0], ActorNumber = int.Parse(args[1]) });
for (int frame = 0; frame < 60; frame++) MonoBehaviour.RunFrame(0.1f);
