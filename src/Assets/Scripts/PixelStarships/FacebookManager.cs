using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// A stand-in for the Facebook sign-in service, which can't be had here: the player is never logged in;
    /// Login and InviteFriends only log.
    /// </summary>
    public class FacebookManager : SingletonManager<FacebookManager>
    {
        public bool isLoggedIn;

        public void Login()
        {
            Debug.Log("Facebook: sign-in is not available.");
        }

        public void InviteFriends()
        {
            Debug.Log("Facebook: inviting friends is not available.");
        }
    }
}
