// Stand-in for Photon's network view and player: an id and an owner, set by the host. Nothing
// goes over a network.
using UnityEngine;

namespace Photon.Pun
{
    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        public Photon.Realtime.Player Owner { get; set; }
    }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
    }
}
