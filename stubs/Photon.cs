// Stand-in for Photon PUN, with no network: only what the plug-in and its host call.
using UnityEngine.SceneManagement;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; set; }
        public string NickName { get; set; }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Photon.Realtime.Player LocalPlayer { get; set; }
        public static bool AutomaticallySyncScene { get; set; }

        public static void LoadLevel(string levelName) => SceneManager.LoadScene(levelName);
    }
}
